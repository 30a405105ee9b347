/*
 * Interface of two path methods, each returning a string.
 */
namespace ZenveVia.Common.Tools
{
    public interface IPathUtils
    {
        string ToProgramDataPath(string self);

        string GetDataFolderPath();
    }
}
