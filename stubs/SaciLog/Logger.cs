// Replaces the SACI platform's logging (SaciLog): Logger.Write appends each entry to SaciLog.log in the folder that
// AppSettings "LogPath" names.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace SaciLog
{
    public enum TraceEventType
    {
        Critical = 1,
        Error = 2,
        Information = 8,
        Start = 256,
        Stop = 512
    }

    public class LogEntry
    {
        public LogEntry(object message, string category, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties = null)
        {
            Message = Convert.ToString(message);
            Category = category;
            Severity = severity;
            Title = title;
        }

        public string Message { get; set; }
        public string Category { get; set; }
        public TraceEventType Severity { get; set; }
        public string Title { get; set; }
    }

    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Write(LogEntry entry)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["LogPath"]);
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "SaciLog.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}: {4}{5}",
                    DateTime.Now, entry.Severity, entry.Category, entry.Title, entry.Message, Environment.NewLine));
            }
        }
    }
}
