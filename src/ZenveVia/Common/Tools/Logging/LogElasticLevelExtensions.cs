/*
 * Adds Elastic overloads to ILogger that write an event tagged with elasticMinimumLevel set to
 * Verbose. The overloads without a level write at Error. ForContext attaches the tag to that
 * single call only, while LogElastic tags everything logged inside its using scope.
 */
using System;
using Serilog;
using Serilog.Events;

namespace ZenveVia.Common.Tools.Logging
{
    public static class LogElasticLevelExtensions
    {
        public static void Elastic(this ILogger logger, LogEventLevel logEventLevel, string message, params object[] parameters)
        {
            // The false argument turns off destructuring, so the level is stored as a plain scalar
            // value.
            logger.ForContext("elasticMinimumLevel", LogEventLevel.Verbose, false).Write(logEventLevel, message, parameters);
        }

        public static void Elastic(this ILogger logger, LogEventLevel logEventLevel, Exception exception, string message, params object[] parameters)
        {
            logger.ForContext("elasticMinimumLevel", LogEventLevel.Verbose, false).Write(logEventLevel, exception, message, parameters);
        }

        public static void Elastic(this ILogger logger, string message, params object[] parameters)
        {
            logger.Elastic(LogEventLevel.Error, message, parameters);
        }

        public static void Elastic(this ILogger logger, Exception exception, string message, params object[] parameters)
        {
            logger.Elastic(LogEventLevel.Error, exception, message, parameters);
        }
    }
}
