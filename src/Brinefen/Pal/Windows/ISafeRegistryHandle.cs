/*
 * Exposes the framework SafeRegistryHandle held by a wrapped registry object.
 */
using Microsoft.Win32.SafeHandles;

namespace Brinefen.Pal.Windows
{
    public interface ISafeRegistryHandle
    {
        SafeRegistryHandle SafeRegistryHandleInstance { get; }
    }
}
