/*
 * Adds the Ok, Fail, Create and OnSuccess names as forwards to CSharpFunctionalExtensions'
 * Success, Failure, SuccessIf, Bind, Map and Tap. It also adds Serilog helpers: exception handlers
 * for Result.Try that log the exception and keep only its message, MapError overloads that prefix
 * context, and OnFailureLog overloads that log an error and pass the result on unchanged.
 */
using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Serilog;
using Serilog.Events;

namespace ZenveVia.Common.Tools
{
    public static class ResultExt
    {
        // The names the library was written with, over CSharpFunctionalExtensions 3.
        extension(Result)
        {
            // The extension block makes these static members callable on the type itself, as
            // Result.Ok() or Result.Fail<int>("x").
            public static Result Ok() => Result.Success();

            public static Result<T> Ok<T>(T value) => Result.Success(value);

            public static Result<T, E> Ok<T, E>(T value) => Result.Success<T, E>(value);

            public static Result Fail(string error) => Result.Failure(error);

            public static Result<T> Fail<T>(string error) => Result.Failure<T>(error);

            public static Result<T, E> Fail<T, E>(E error) => Result.Failure<T, E>(error);

            // Create(true, "x") succeeds and drops the message; Create(false, "x") fails with "x".
            public static Result Create(bool isSuccess, string error) => Result.SuccessIf(isSuccess, error);
        }

        public static Result OnSuccess(this Result result, Func<Result> func) => result.Bind(func);

        public static Result<K> OnSuccess<T, K>(this Result<T> result, Func<T, K> func) => result.Map(func);

        /// <summary>
        /// A function that returns a Result is chained with Bind, so its failure becomes the
        /// outcome; a plain function's value is wrapped by Map.
        /// </summary>
        public static Result<K> OnSuccess<T, K>(this Result<T> result, Func<T, Result<K>> func) => result.Bind(func);

        public static Result<T> OnSuccess<T>(this Result<T> result, Action<T> action) => result.Tap(action);

        public static Task<Result<T>> OnSuccess<T>(this Task<Result<T>> result, Action<T> action) => result.Tap(action);

        public static Func<Exception, string> LogError(string context) => LogException(LogEventLevel.Error, context);

        public static Func<Exception, string> LogWarning(string context) => LogException(LogEventLevel.Warning, context);

        /// <summary>
        /// The exception, stack included, goes to the log; the Result's error keeps only its
        /// Message.
        /// </summary>
        private static Func<Exception, string> LogException(LogEventLevel level, string context) => exception =>
        {
            Log.Write(level, exception, "{context} failed", context);
            return exception.Message;
        };

        public static Result TryAction(Action action, bool logAsError, string context)
        {
            return Result.Try(action, logAsError ? LogError(context) : LogWarning(context));
        }

        public static Result MapError(this Result result, string message)
        {
            // A failure "access denied" given the message "Install failed" becomes "Install
            // failed\n<- access denied"; a success passes through unchanged.
            return result.MapError(error => message + "\n<- " + error);
        }

        public static Result<T> MapError<T>(this Result<T> result, string message)
        {
            return result.MapError(error => message + "\n<- " + error);
        }

        /// <summary>
        /// Uses Warning and whichever Log.Logger is set when the call runs.
        /// </summary>
        public static Result OnFailureLog(this Result result) => result.OnFailureLog(Log.Logger, LogEventLevel.Warning);

        public static Result<T> OnFailureLog<T>(this Result<T> result) => result.OnFailureLog(Log.Logger, LogEventLevel.Warning);

        public static Result OnFailureLog(this Result result, ILogger logger, LogEventLevel level)
        {
            return result.TapError(error => logger.Write(level, "{error}", error));
        }

        public static Result<T> OnFailureLog<T>(this Result<T> result, ILogger logger, LogEventLevel level)
        {
            return result.TapError(error => logger.Write(level, "{error}", error));
        }
    }
}
