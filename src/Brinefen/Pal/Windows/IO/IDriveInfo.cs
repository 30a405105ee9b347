/*
 * An interface with no members, so implementing it requires nothing.
 */
namespace Brinefen.Pal.Windows.IO
{
    public interface IDriveInfo
    {
    }
}
