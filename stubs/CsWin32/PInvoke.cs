// Stand-in for the Microsoft.Windows.CsWin32 generator's output, which no registry here serves:
// hand-written declarations of just the advapi32 service functions that ServicesUtils and
// WinServiceService call, with the documented Win32 signatures. They only work on Windows.
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Services;

namespace Windows.Win32
{
    internal static unsafe class PInvoke
    {
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern CloseServiceHandleSafeHandle OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern CloseServiceHandleSafeHandle CreateService(SafeHandle hSCManager, string lpServiceName, string? lpDisplayName,
            uint dwDesiredAccess, ENUM_SERVICE_TYPE dwServiceType, SERVICE_START_TYPE dwStartType, SERVICE_ERROR dwErrorControl,
            string? lpBinaryPathName, string? lpLoadOrderGroup, uint* lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern BOOL DeleteService(SafeHandle hService);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern BOOL ChangeServiceConfig(SafeHandle hService, ENUM_SERVICE_TYPE dwServiceType, SERVICE_START_TYPE dwStartType,
            SERVICE_ERROR dwErrorControl, string? lpBinaryPathName, string? lpLoadOrderGroup, uint* lpdwTagId, string? lpDependencies,
            string? lpServiceStartName, string? lpPassword, string? lpDisplayName);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern BOOL ChangeServiceConfig2W(SafeHandle hService, SERVICE_CONFIG dwInfoLevel, void* lpInfo);

        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", SetLastError = true)]
        internal static extern BOOL QueryServiceConfig(SafeHandle hService, QUERY_SERVICE_CONFIGW* lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", SetLastError = true)]
        private static extern BOOL QueryServiceConfig2W(SafeHandle hService, SERVICE_CONFIG dwInfoLevel, byte* lpBuffer, uint cbBufSize, out uint pcbBytesNeeded);

        internal static BOOL QueryServiceConfig2W(SafeHandle hService, SERVICE_CONFIG dwInfoLevel, Span<byte> lpBuffer, out uint pcbBytesNeeded)
        {
            fixed (byte* buffer = lpBuffer)
            {
                return QueryServiceConfig2W(hService, dwInfoLevel, buffer, (uint)lpBuffer.Length, out pcbBytesNeeded);
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern BOOL CloseServiceHandle(IntPtr hSCObject);
    }

    internal sealed class CloseServiceHandleSafeHandle : SafeHandle
    {
        public CloseServiceHandleSafeHandle() : base(IntPtr.Zero, true)
        {
        }

        public override bool IsInvalid => handle == IntPtr.Zero || handle == new IntPtr(-1);

        protected override bool ReleaseHandle() => PInvoke.CloseServiceHandle(handle);
    }
}
