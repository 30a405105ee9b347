/*
 * An interface with no members, so any class can implement it.
 */
namespace Brinefen.Pal.Windows.Security
{
    public interface IDirectorySecurity
    {
    }
}
