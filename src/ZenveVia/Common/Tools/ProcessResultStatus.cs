/*
 * Outcome of a process run: -1 failure, 0 success, 1 error.
 */
using System.Runtime.Serialization;

namespace ZenveVia.Common.Tools
{
    [DataContract]
    public enum ProcessResultStatus
    {
        Failure = -1,
        Success = 0,
        Error = 1
    }
}
