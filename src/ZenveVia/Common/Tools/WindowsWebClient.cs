/*
 * Puts web client downloads behind IWebClient, with IWebClientFactory making new instances.
 * Through it, code can fetch streams, files or bytes, set request headers and follow progress
 * events without a concrete client.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
    public interface IWebClient : IDisposable
    {
        Task<Stream> OpenReadTaskAsync(Uri address);
        Task DownloadFileTaskAsync(Uri address, string fileName);
        Task<byte[]> DownloadDataTaskAsync(Uri address);
        WebHeaderCollection Headers { get; set; }
        WebHeaderCollection ResponseHeaders { get; }

        event DownloadProgressChangedEventHandler DownloadProgressChanged;
        event AsyncCompletedEventHandler DownloadFileCompleted;
    }
    public interface IWebClientFactory
    {
        IWebClient Create();
    }
}
