/*
 * Implements ICustomLogger by forwarding each call to the static Serilog Log, so output follows
 * whatever Logger.ConfigureLocal or ConfigureRemote installed; messages are passed as message
 * templates.
 */
using System;
using Serilog;

namespace ZenveVia.Common.Tools.Logging
{
    public class SerilogCustomLogger : ICustomLogger
    {
        public void Information(string message)
        {
            Log.Information(message);
        }

        public void Error(string message)
        {
            Log.Error(message);
        }

        public void Error(Exception exception, string message)
        {
            Log.Error(exception, message);
        }
    }
}
