using System.Collections.Generic;
using System.IO;
using Brinefen.Pal.Windows.Security;

namespace Brinefen.Pal.Windows.IO
{
    // Disables StyleCop warnings to not complain about violating its inheritance rule
    // since this is only a wrapper over an existing C# class.
    #pragma warning disable SA1649

    public interface IDirectoryInfo : IFileSystemInfo
    {
        // Gets the parent directory of a specified subdirectory.
        IDirectoryInfo Parent { get; }

        // Gets the root portion of a path.
        IDirectoryInfo Root { get; }

        // Creates a directory.
        void Create();

        // Creates a directory using a DirectorySecurity object.
        void Create(IDirectorySecurity directorySecurity);

        // Creates a subdirectory or subdirectories on the specified path.
        IDirectoryInfo CreateSubdirectory(string path);

        // Creates a subdirectory or subdirectories on the specified path with the specified security.
        IDirectoryInfo CreateSubdirectory(string path, IDirectorySecurity directorySecurity);

        // Moves a DirectoryInfo instance and its contents to a new path.
        void MoveTo(string destDirName);

        // Deletes this instance of a DirectoryInfo and specifies whether to delete subdirectories and files.
        void Delete(bool recursive);

        // Returns files from the current directory.
        IFileInfo[] GetFiles();

        // Returns a file list from the current directory matching the given search pattern.
        IFileInfo[] GetFiles(string searchPattern);

        // Returns a file list from the current directory matching the given search pattern and search subdirectory option.
        IFileInfo[] GetFiles(string searchPattern, SearchOption searchOption);

        // Returns the subdirectories of the current directory.
        IDirectoryInfo[] GetDirectories();

        // Returns an array of directories in the current DirectoryInfo
        // matching the given search criteria.
        IDirectoryInfo[] GetDirectories(string searchPattern);

        // Returns an array of directories in the current DirectoryInfo matching
        // the given search criteria and using a value
        // to determine whether to search subdirectories.
        IDirectoryInfo[] GetDirectories(string searchPattern, SearchOption searchOption);

        // Returns an array of strongly typed FileSystemInfo entries representing
        // all the files and subdirectories in a directory.
        IFileSystemInfo[] GetFileSystemInfos();

        // Retrieves an array of FileSystemInfo objects that represent
        // the files and subdirectories matching the specified search criteria.
        IFileSystemInfo[] GetFileSystemInfos(string searchPattern);

        // Retrieves an array of FileSystemInfo objects that represent the files and
        // subdirectories matching the specified search criteria, and optionally
        // searches subdirectories.
        IFileSystemInfo[] GetFileSystemInfos(string searchPattern, SearchOption searchOption);

        // Returns an enumerable collection of file information in the current directory.
        IEnumerable<IFileInfo> EnumerateFiles();

        // Returns an enumerable collection of file information that matches a search pattern.
        IEnumerable<IFileInfo> EnumerateFiles(string searchPattern);

        // Returns an enumerable collection of file information that matches a
        // search pattern and search subdirectory option.
        IEnumerable<IFileInfo> EnumerateFiles(string searchPattern, SearchOption searchOption);

        // Returns an enumerable collection of directory information in the current directory.
        IEnumerable<IDirectoryInfo> EnumerateDirectories();

        // Retrieves an enumerable collection of directory information that
        // matches a search pattern.
        IEnumerable<IDirectoryInfo> EnumerateDirectories(string searchPattern);

        // Retrieves an enumerable collection of directory information that matches
        // a search pattern and search subdirectory option.
        IEnumerable<IDirectoryInfo> EnumerateDirectories(string searchPattern, SearchOption searchOption);

        // Returns an enumerable collection of file system information in the current directory.
        IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos();

        // Returns an enumerable collection of file system information that matches a search pattern.
        IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos(string searchPattern);

        // Returns an enumerable collection of file system information that matches
        // a search pattern and search subdirectory option.
        IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos(string searchPattern, SearchOption searchOption);

        // Gets a DirectorySecurity object that encapsulates the access control list
        // (ACL) entries for the directory described by the current DirectoryInfo object.
        IDirectorySecurity GetAccessControl();

        // Applies access control list (ACL) entries described by a DirectorySecurity
        // object to the directory described by the current DirectoryInfo object.
        void SetAccessControl(IDirectorySecurity directorySecurity);
    }
}
