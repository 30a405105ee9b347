/*
 * Declares P/Invoke signatures for Windows Terminal Services functions in wtsapi32.dll: getting a
 * session's user token, listing sessions, querying session information and freeing the buffers
 * these calls return.
 */
using System;
using System.Runtime.InteropServices;
using static ZenveVia.Common.Tools.PlatformInvoke.StructsAndConstants;

namespace ZenveVia.Common.Tools.PlatformInvoke
{
    public class Wtsapi32
    {
        [DllImport("Wtsapi32.dll")]
        public static extern bool WTSQueryUserToken(uint sessionId, ref IntPtr phToken);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why the enumeration failed; a zero
        /// return means failure.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] int reserved,
            [MarshalAs(UnmanagedType.U4)] int version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref int pCount);

        /// <summary>
        /// Releases the buffers that WTSEnumerateSessions and WTSQuerySessionInformation allocate.
        /// </summary>
        [DllImport("wtsapi32.dll", ExactSpelling = true)]
        public static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("Wtsapi32.dll")]
        public static extern bool WTSQuerySessionInformation(
            IntPtr hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer, out uint pBytesReturned);
    }
}
