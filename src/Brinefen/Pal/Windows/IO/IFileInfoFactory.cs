/*
 * Turns a file name into an IFileInfo, the file counterpart of the directory factory.
 */
using System.Runtime.Versioning;

namespace Brinefen.Pal.Windows.IO
{
    public interface IFileInfoFactory
    {
        [ResourceExposure(ResourceScope.Machine)]
        [ResourceConsumption(ResourceScope.Machine)]
        IFileInfo Create(string fileName);
    }
}
