/*
 * Adapts Splat's ILogger interface to a private Serilog logger that writes to its own
 * daily-rolling text file, separate from the global Log.Logger set up in Logger. The constructor
 * builds the file path from the application name and a suffix given by subclasses such as
 * SquirrelLogger. Each Write overload first drops messages below Level, then maps the Splat level
 * to a Serilog level through Convert.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Events;
using Splat;

namespace ZenveVia.Common.Tools.Logging
{
    public class CustomLogger : Splat.ILogger
    {
        private readonly string customLoggerSuffix;
        private readonly Serilog.ILogger logger;

        public CustomLogger(string customLoggerSuffix)
        {
            this.customLoggerSuffix = customLoggerSuffix;

            // The application name is cut at its first period, so a name like Agent.Service
            // becomes Agent; a period at position zero is kept, because only periodPos > 0 trims.
            var filename = PathUtils.GetApplicationFileNameWithoutExtension();
            var periodPos = filename.IndexOf(".", System.StringComparison.Ordinal);
            if (periodPos > 0)
            {
                filename = filename.Substring(0, periodPos);
            }

            // Uses the same directory as the main log: a custom log file's folder, or the
            // program-data logs folder. With suffix Squirrel and name Agent the file is
            // Agent.Squirrel.log, to which daily rolling adds a date.
            var logFilePath = Path.Combine(Logger.GetLogDirectory(), $"{filename}.{customLoggerSuffix}.log");
            
            // The minimum level is Debug here; the real cut-off is the Level property checked in
            // Write. shared: true lets several processes write the same file, each file is capped
            // at 1 MiB, and Logger.RetainedFileCountLimit rolled files are kept.
            logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(logFilePath, outputTemplate:"{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}", fileSizeLimitBytes: 1048576, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: Logger.RetainedFileCountLimit)
                .CreateLogger();
        }

        public void Write(string message, LogLevel logLevel)
        {
            // Messages whose Splat level is below Level are dropped before they reach Serilog.
            if (logLevel < Level)
            {
                return;
            }
            
            logger.Write(Convert(logLevel), message);
        }

        public void Write(Exception exception, string message, LogLevel logLevel)
        {
            if (logLevel < Level)
            {
                return;
            }

            logger.Write(Convert(logLevel), exception, message);
        }

        /// <summary>
        /// The type argument is not written; the call goes through the type-less overload, so the
        /// Level check runs there.
        /// </summary>
        public void Write(string message, Type type, LogLevel logLevel)
        {
            Write(message, logLevel);
        }

        public void Write(Exception exception, string message, Type type, LogLevel logLevel)
        {
            Write(exception, message, logLevel);
        }

        /// <summary>
        /// Threshold read by every Write overload; until it is assigned it holds the enum's default
        /// value.
        /// </summary>
        public LogLevel Level { get; set; }
        
        private static LogEventLevel Convert(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Debug:
                    return LogEventLevel.Debug;
                case LogLevel.Info:
                    return LogEventLevel.Information;
                case LogLevel.Warn:
                    return LogEventLevel.Warning;
                case LogLevel.Error:
                    return LogEventLevel.Error;
                case LogLevel.Fatal:
                    return LogEventLevel.Fatal;
            }

            // Any LogLevel value not listed above is logged as Information.
            return LogEventLevel.Information;
        }
    }
}
