/*
 * Adds no members of its own to IFileSystemInfo.
 */
namespace Brinefen.Pal.Windows.IO
{
    public interface IFileInfo : IFileSystemInfo
    {
    }
}
