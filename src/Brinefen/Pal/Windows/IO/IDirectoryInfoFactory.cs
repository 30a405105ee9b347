/*
 * Turns a path string into an IDirectoryInfo, so directory access comes through an interface
 * instead of a concrete class.
 */
using System.Runtime.Versioning;

namespace Brinefen.Pal.Windows.IO
{
    public interface IDirectoryInfoFactory
    {
        [ResourceExposure(ResourceScope.Machine)]
        [ResourceConsumption(ResourceScope.Machine)]
        IDirectoryInfo Create(string path);
    }
}
