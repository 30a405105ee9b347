/*
 * Instance form of PathUtils.ToProgramDataPath behind IPathUtils, plus the "data" folder under
 * that location.
 */
namespace ZenveVia.Common.Tools
{
    public class PathUtilsEx : IPathUtils
    {
        public string ToProgramDataPath(string self)
        {
            return PathUtils.ToProgramDataPath(self);
        }

        public string GetDataFolderPath()
        {
            return ToProgramDataPath("data");
        }
    }
}
