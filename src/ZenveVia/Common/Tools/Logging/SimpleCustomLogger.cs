/*
 * Writes ICustomLogger messages straight to a text file without Serilog, one line per call, with
 * local timestamp, level, product version and thread id. Registered secrets are masked in each
 * line before writing, through Mask calls chained after construction. Appends are serialized per
 * instance with a lock. If appending fails, error lines go to the Windows Application event log
 * instead, and information lines are dropped.
 */
using LogLevel = Splat.LogLevel;

namespace ZenveVia.Common.Tools.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    public class SimpleCustomLogger : ICustomLogger
    {
        private readonly string filePath;
        private readonly string version;

        private readonly Dictionary<string, string> _toMask;
        private readonly object sync = new object();
        
        public SimpleCustomLogger(string filePath) 
        {
            this.filePath = filePath;
            version = GetEntryAssembly().GetName().Version.ToString(3);
            _toMask = new Dictionary<string, string>();
        }

        public static string GetProductName()
        {
            string filename = Path.GetFileName(GetEntryAssembly().Location);
            // Keeps the file name up to its first period, so Agent.Service.exe gives Agent.
            return filename.Split('.').FirstOrDefault();
        }

        /// <summary>
        /// Registers a pattern with its masked form from StringHelper.Mask. Registering the same
        /// pattern twice throws ArgumentException from Dictionary.Add. Returns this so calls can be
        /// chained.
        /// </summary>
        public SimpleCustomLogger Mask(string pattern, int keepChars) {
            _toMask.Add(pattern, StringHelper.Mask(pattern, keepChars));
            return this;
        }

        public void Information(string message)
        {
            WriteTextToFile(false, "INF", message);
        }

        public void Error(string message)
        {
            WriteTextToFile(true, "ERR", message);
        }

        public void Error(Exception exception, string message)
        {
            WriteTextToFile(true, "ERR", message, exception);
        }

        void WriteTextToFile(bool isError, string level, string message, Exception exception = null)
        {
            // With no file path every call is a no-op, including the event-log fallback.
            if (filePath == null)
                return;

            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);
            var threadId = Thread.CurrentThread.ManagedThreadId;
            var text = (exception == null) ? $"{now} [{level}] v{version} ({threadId}) {message}\r\n" : $"{now} [{level}] v{version} ({threadId}) {message}\r\n{exception}\r\n";
            
            // Masking runs on the whole line, exception text included, before it reaches either
            // the file or the event log.
            text = Mask(text);

            try
            {
                lock (sync)
                {
                    File.AppendAllText(filePath, text);
                }
            }
            catch (Exception)
            {
                if (isError)
                {
                    WriteToEventLog(text);
                }
            }
        }

        void WriteToEventLog(string text)
        {
            try
            {
                // Writes with source Application, event id 101 and category 1; any failure here is
                // swallowed, so logging cannot throw from this path.
                using (var evt = new EventLog("Application"))
                {
                    evt.Source = "Application";
                    evt.WriteEntry(text, EventLogEntryType.Error, 101, 1);
                }
            }
            catch { }
        }

        private string Mask(string text) {
            foreach (var mask in _toMask)
            {
                // Ordinal replacement of every occurrence of each registered pattern.
                text = text.Replace(mask.Key, mask.Value);
            }

            return text;
        }

        private static Assembly GetEntryAssembly()
        {
            var result = Assembly.GetEntryAssembly();
            if (result == null)
            {
                // Entry assembly is null in some hosts, so the executing assembly supplies the
                // name and version instead.
                result = Assembly.GetExecutingAssembly();
            }
            return result;
        }
    }
}
