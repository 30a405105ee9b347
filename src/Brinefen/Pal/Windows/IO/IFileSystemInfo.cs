using System;
using System.IO;
using System.Runtime.Versioning;

namespace Brinefen.Pal.Windows.IO
{
    public interface IFileSystemInfo
    {
        // Gets the full path of the directory or file.
        string FullName { get; }

        // Gets the name of this DirectoryInfo instance.
        string Name { get; }

        // Gets the string representing the extension part of the file.
        string Extension { get; }

        // Gets a value indicating whether a file or directory exists.
        bool Exists { get; }

        // Gets the attributes associated with the file.
        FileAttributes Attributes { get; }

        // Gets the creation time of the current file or directory.
        DateTime CreationTime { get; }

        // Gets the creation time, in coordinated universal time (UTC), of the current file or directory.
        DateTime CreationTimeUtc { get; }

        // Gets or sets the time and date that the current file or directory was last accessed.
        DateTime LastAccessTime { get; set; }

        // Gets or sets the time, in coordinated universal time (UTC), that the current file or directory was last accessed.
        DateTime LastAccessTimeUtc { get; set; }

        // Returns the time and date that the current file or directory was last written to.
        DateTime LastWriteTime { get; set; }

        // Returns the time, in coordinated universal time (UTC), that the current file or directory was last written to.
        DateTime LastWriteTimeUtc { get; set; }

        // Deletes a file or directory.
        void Delete();

        // Refreshes the state of the object.
        [ResourceExposure(ResourceScope.Machine)]
        [ResourceConsumption(ResourceScope.Machine)]
        void Refresh();
    }
}
