/*
 * Declares the local file cache contract: add a file with string tags, query its cache status, or
 * copy a cached file out to a path.
 */
using System.Collections.Generic;
using CSharpFunctionalExtensions;
using Newtonsoft.Json;
using ZenveVia.Common.Tools.Logging;
using static CSharpFunctionalExtensions.Result;

namespace ZenveVia.Common.Tools.Services.LocalFileCacheService
{
    /// <summary>
    /// Ok is 0. The other values name why a cached file can't be used: it is missing, it has no
    /// metadata, it has expired, or its checksum does not match.
    /// </summary>
    public enum CacheStatus
    {
        Ok = 0,
        NotFound,
        NoMetadata,
        Expired,
        ChecksumMismatch
    }
    public enum CommonCachedFileTags
    {
        ETag
    }

    public interface IFileCacheService
    {
        Result<bool> AddFileToCache(string fileName, Dictionary<string, string> tags, string localPath);

        Result<CachedItemInfo> GetFileCacheStatus(string fileName);

        Result<bool> TryGetFile(string url, string outputPath);
    }
}
