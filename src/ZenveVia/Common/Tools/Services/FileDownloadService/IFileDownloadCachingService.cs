/*
 * Declares one async call that fetches a URL into a local path and caches it, answering with a
 * Result that holds a bool.
 */
using System.Net.Http;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools.Logging;
using ZenveVia.Common.Tools.Services.LocalFileCacheService;
using static CSharpFunctionalExtensions.Result;

namespace ZenveVia.Common.Tools.Services.FileDownloadService
{
    public interface IFileDownloadCachingService
    {
        Task<Result<bool>> DownloadAndCacheAsync(string url, string localPath);
    }
}
