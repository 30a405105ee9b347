/*
 * Supplies IDriveInfo objects, either one drive by its name or every drive at once as an array.
 */
using System.Runtime.Versioning;

namespace Brinefen.Pal.Windows.IO
{
    public interface IDriveInfoFactory
    {
        [ResourceExposure(ResourceScope.Machine)]
        [ResourceConsumption(ResourceScope.Machine)]
        IDriveInfo Create(string name);

        [ResourceExposure(ResourceScope.None)]
        [ResourceConsumption(ResourceScope.Machine)]
        IDriveInfo[] GetDrives();
    }
}
