/*
 * File operations that each take a Mutex and a timeout, so that writes, reads, encryption or
 * decryption into another file, and deletes can be guarded by a lock shared with other callers.
 * Every call returns a Result: a bool for most, and an open Stream for OpenRead.
 */
using System;
using System.IO;
using System.Threading;
using CSharpFunctionalExtensions;
using static CSharpFunctionalExtensions.Result;

namespace ZenveVia.Common.Tools.Services
{
    public interface IFilesServiceWithLock
    {
        Result<bool> WriteAllText(string dataFilePath, string data, Mutex mutex, TimeSpan timeout);

        Result<Stream> OpenRead(string localPath, Mutex mutex, TimeSpan timeout);

        Result<bool> EncryptFileAndSave(string inputFile, string outputFile, string encryptionInfo,
            Mutex mutex, TimeSpan timeout);
        Result<bool> DecryptFileAndSave(string inputFile, string outputFile, string encryptionInfo,
            Mutex mutex, TimeSpan timeout);

        Result<bool> DeleteDirectory(string path, Mutex mutex, TimeSpan timeout);
        Result<bool> DeleteFile(string file, Mutex mutex, TimeSpan timeout);
    }
}
