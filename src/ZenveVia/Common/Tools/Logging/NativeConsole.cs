/*
 * Gives the process a console window for its lifetime and makes Console output appear in it. The
 * constructor allocates a console, and if standard output is still reported as redirected, it
 * opens the console output device CONOUT$. It then installs that as the process's standard output
 * handle and rebinds Console.Out to an auto-flushing writer over it. Dispose releases the console
 * once, and the finalizer calls Dispose when the object was never disposed.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZenveVia.Common.Tools.Logging;

using System;

public class NativeConsole : IDisposable
{
    const uint GENERIC_READ = 0x80000000;
    const uint GENERIC_WRITE = 0x40000000;
    const int FILE_SHARE_WRITE = 2;
    const uint OPEN_EXISTING = 3;
    const int STD_OUTPUT_HANDLE = -11;

    [DllImport("kernel32.dll", EntryPoint = "AllocConsole", SetLastError = true)]
    static extern bool AllocConsole();

    [DllImport("kernel32.dll", EntryPoint = "FreeConsole", SetLastError = true)]
    static extern bool FreeConsole();

    [DllImport("kernel32", SetLastError = true)]
    static extern bool AttachConsole(int dwProcessId);

    [DllImport("kernel32.dll", EntryPoint = "GetStdHandle", SetLastError = true)]
    static extern IntPtr GetStdHandle(uint nStdHandle);

    [DllImport("kernel32.dll", EntryPoint = "SetStdHandle", SetLastError = true)]
    static extern void SetStdHandle(int nStdHandle, IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// Guards FreeConsole so the console is released at most once, whether by Dispose or by the
    /// finalizer.
    /// </summary>
    private bool disposed = false;

    public NativeConsole()
    {
        AllocConsole();
        
        // IsOutputRedirected is true when standard output is not a console; in that case writes
        // would not show in the allocated window without the rebinding below.
        if (Console.IsOutputRedirected)
        {
            var stdHandle = CreateFile("CONOUT$", GENERIC_READ | GENERIC_WRITE, FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            
            SetStdHandle(STD_OUTPUT_HANDLE, stdHandle);
        
            // AutoFlush makes each write appear immediately instead of waiting in the writer's
            // buffer.
            var standardOutput = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            Console.SetOut(standardOutput);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        
        FreeConsole();
        disposed = true;
    }

    ~NativeConsole()
    {
        Dispose();
    }
}
