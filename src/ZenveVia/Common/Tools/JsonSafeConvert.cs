/*
 * Wraps Newtonsoft deserialization so that any thrown exception is logged with the target type
 * name and returned as a failed Result carrying the exception message, instead of propagating.
 */
using System;
using CSharpFunctionalExtensions;
using Newtonsoft.Json;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public static class JsonSafeConvert
    {
        public static Result<T> SafeDeserialize<T>(string value)
        {
            try
            {
                return Result.Ok(JsonConvert.DeserializeObject<T>(value));
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while deserializing {type}", typeof(T).Name);
                return Result.Fail<T>(e.Message);
            }
        }
    }
}
