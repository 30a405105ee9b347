/*
 * Appends ICustomLogger messages to a text file, each line prefixed with a UTC timestamp and an
 * [Info] or [Error] tag, with no masking or version data. Appends are serialized per instance.
 * When an append fails, error text goes to the Windows Application event log, and information is
 * dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZenveVia.Common.Tools.Logging
{
    public class SimpleLogger : ICustomLogger
    {
        private readonly string filePath;
        private readonly object sync = new object();

        public SimpleLogger(string filePath) 
        {
            this.filePath = filePath;
        }

        public static string GetProductName()
        {
            // Keeps the entry assembly's file name up to the first period, so Agent.Service.exe
            // gives Agent.
            string filename = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            return filename.Split('.').FirstOrDefault();
        }

        public void Information(string message)
        {
            WriteTextToFile($"[Info] {message}", false);
        }

        public void Error(string message)
        {
            WriteTextToFile($"[Error] {message}", true);
        }

        public void Error(Exception exception, string message)
        {
            WriteTextToFile($"[Error] {message}\r\n{exception}", true);
        }

        void WriteTextToFile(string text, bool isError)
        {
            if (filePath == null)
                return;

            try
            {
                lock (sync)
                {
                    // The G format follows the current culture, so timestamp layout varies by
                    // machine settings; the time itself is UTC.
                    File.AppendAllText(filePath, $"{DateTime.UtcNow:G} {text}\r\n");
                }
            }
            catch (Exception)
            {
                if (isError)
                {
                    // The event-log entry holds only the tagged message, without the timestamp.
                    WriteToEventLog(text);
                }
            }
        }

        void WriteToEventLog(string text)
        {
            try
            {
                using(var evt = new EventLog("Application"))
                {
                    evt.Source = "Application";
                    // Source Application, event id 101 and category 1; failures are swallowed.
                    evt.WriteEntry(text, EventLogEntryType.Error, 101, 1);
                }
            }
            catch{}
        }
    }
}
