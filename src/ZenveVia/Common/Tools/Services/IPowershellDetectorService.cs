/*
 * Reports whether classic PowerShell is present, as a Result holding a pair of a flag and a
 * string.
 */
using Microsoft.Win32;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools.Services
{
    public interface IPowershellDetectorService
    {
        Result<(bool, string)> DetectClassicPowershell();
    }
}
