/*
 * Stops Windows from showing dialogs for critical errors, general-protection faults and files that
 * fail to open in this process, by calling kernel32's SetErrorMode through P/Invoke.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveVia.Common.Tools
{
    public class ErrorModeHandler
    {
        [DllImport("kernel32.dll", SetLastError = false)]
        static extern ErrorModes SetErrorMode(ErrorModes uMode);

        public static void DisableApplicationError()
        {
            // Any exception from the native call, such as kernel32 being unavailable, is
            // swallowed, so the method never throws.
            try
            {
                // The inner call sets the three flags and returns the previous mode. The outer
                // call ORs that previous mode back in, so flags already set by the process are
                // kept.
                SetErrorMode(
                    SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX) |
                    ErrorModes.SEM_FAILCRITICALERRORS | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX
                );
            }
            catch
            {
                // just ignore
            }
        }

        [Flags]
        enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000,
        }
    }
}
