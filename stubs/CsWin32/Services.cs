// Stand-in for the Microsoft.Windows.CsWin32 generator's output, which no registry here serves:
// the service enums and structs that ServicesUtils and WinServiceService use, with the documented
// Win32 values and layouts (winsvc.h).
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Services
{
    /// <summary>
    /// Only two values are named here, while winsvc.h also defines other service types such as
    /// SERVICE_WIN32_SHARE_PROCESS.
    /// </summary>
    internal enum ENUM_SERVICE_TYPE : uint
    {
        SERVICE_WIN32_OWN_PROCESS = 0x00000010,
        SERVICE_NO_CHANGE = 0xFFFFFFFF,
    }

    internal enum SERVICE_START_TYPE : uint
    {
        SERVICE_BOOT_START = 0,
        SERVICE_SYSTEM_START = 1,
        SERVICE_AUTO_START = 2,
        SERVICE_DEMAND_START = 3,
        SERVICE_DISABLED = 4,
        SERVICE_NO_CHANGE = 0xFFFFFFFF,
    }

    /// <summary>
    /// Only NORMAL is named here, while winsvc.h also defines SERVICE_ERROR_IGNORE, SEVERE and
    /// CRITICAL.
    /// </summary>
    internal enum SERVICE_ERROR : uint
    {
        SERVICE_ERROR_NORMAL = 1,
        SERVICE_NO_CHANGE = 0xFFFFFFFF,
    }

    internal enum SERVICE_CONFIG : uint
    {
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2,
        SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3,
    }

    internal enum SC_ACTION_TYPE
    {
        SC_ACTION_NONE = 0,
        SC_ACTION_RESTART = 1,
        SC_ACTION_REBOOT = 2,
        SC_ACTION_RUN_COMMAND = 3,
    }

    internal struct SC_ACTION
    {
        public SC_ACTION_TYPE Type;
        public uint Delay;
    }

    internal unsafe struct SERVICE_FAILURE_ACTIONSW
    {
        public uint dwResetPeriod;
        public PWSTR lpRebootMsg;
        public PWSTR lpCommand;
        public uint cActions;
        public SC_ACTION* lpsaActions;
    }

    internal struct SERVICE_DESCRIPTIONW
    {
        public PWSTR lpDescription;
    }

    internal struct SERVICE_DELAYED_AUTO_START_INFO
    {
        public BOOL fDelayedAutostart;
    }

    internal struct QUERY_SERVICE_CONFIGW
    {
        public ENUM_SERVICE_TYPE dwServiceType;
        public SERVICE_START_TYPE dwStartType;
        public SERVICE_ERROR dwErrorControl;
        public PWSTR lpBinaryPathName;
        public PWSTR lpLoadOrderGroup;
        public uint dwTagId;
        public PWSTR lpDependencies;
        public PWSTR lpServiceStartName;
        public PWSTR lpDisplayName;
    }
}
