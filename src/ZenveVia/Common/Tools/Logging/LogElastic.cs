/*
 * Pushes one property onto Serilog's ambient LogContext for as long as an instance lives: either a
 * minimum level under elasticMinimumLevel or a telemetry flag. Disposing an instance pops the
 * property, so instances are best disposed in reverse order of creation, as nested using blocks
 * do.
 */
using System;
using Serilog;
using Serilog.Context;
using Serilog.Events;

namespace ZenveVia.Common.Tools.Logging
{
    public sealed class LogElastic : IDisposable
    {
        internal const string TelemetryPropertyName = "elasticTelemetry";

        private readonly IDisposable _logContext;

        public static LogElastic SetMinimumLevel(LogEventLevel level)
        {
            return new LogElastic("elasticMinimumLevel", level);
        }

        public static LogElastic Telemetry()
        {
            return new LogElastic(TelemetryPropertyName, true);
        }

        private LogElastic(string propertyName, object value)
        {
            _logContext = LogContext.PushProperty(propertyName, value);
        }

        public void Dispose()
        {
            // Restores the context stack to what it was before this property was pushed.
            _logContext.Dispose();
        }
    }
}
