using System.Runtime.InteropServices.ComTypes;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Uniquely identifies a process by PID and start time.
    /// </summary>
    struct RmUniqueProcess
    {
        public readonly int dwProcessId;
        public readonly FILETIME ProcessStartTime;
    }
}
