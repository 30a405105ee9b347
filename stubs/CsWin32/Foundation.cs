// Stand-in for the Microsoft.Windows.CsWin32 generator's output, which no registry here serves:
// the Win32 BOOL and PWSTR types, with their documented sizes (a 32-bit integer, a pointer).
using System;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    internal readonly struct BOOL
    {
        private readonly int _value;

        internal BOOL(bool value) => _value = value ? 1 : 0;

        public static implicit operator bool(BOOL value) => value._value != 0;

        public static implicit operator BOOL(bool value) => new(value);
    }

    internal readonly unsafe struct PWSTR
    {
        internal readonly char* Value;

        internal PWSTR(IntPtr value) => Value = (char*)value;

        public override string? ToString() => Marshal.PtrToStringUni((IntPtr)Value);
    }
}
