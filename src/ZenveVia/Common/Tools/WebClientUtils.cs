/*
 * Supplies a WebClient set up for long downloads. Create sets process-wide connection and TLS
 * settings and attaches the system proxy with default credentials. Every request the client issues
 * gets a long timeout and gzip/deflate decompression. The explicit IWebClient members forward to
 * the inherited WebClient members, so calling code can depend on the interface.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
    public class WebClientUtils : WebClient, IWebClient
    {
        public static WebClient Create()
        {
            // These ServicePointManager values are static, so each call changes them for every
            // later connection in the process; 240_000 ms is a four-minute DNS cache.
            ServicePointManager.DefaultConnectionLimit = 100;
            ServicePointManager.DnsRefreshTimeout = 240_000;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var client = new WebClientUtils();
            var proxy = WebRequest.DefaultWebProxy;
            if (proxy != null)
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
                client.Proxy = proxy;
            }

            return client;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (request != null)
            {
                try
                {
                    // 30 * 60 * 1000 ms is 30 minutes; the catch keeps a request type whose
                    // Timeout setter throws from stopping the request.
                    request.Timeout = 30 * 60 * 1000;
                }
                catch { }
            }

            if (request is HttpWebRequest httpWebRequest)
            {
                // Asks for compressed responses and decompresses them before callers read the
                // body.
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            return request;
        }

        Task<System.IO.Stream> IWebClient.OpenReadTaskAsync(Uri address)
        {
            return OpenReadTaskAsync(address);
        }

        Task IWebClient.DownloadFileTaskAsync(Uri address, string fileName)
        {
            return DownloadFileTaskAsync(address, fileName);
        }

        Task<byte[]> IWebClient.DownloadDataTaskAsync(Uri address)
        {
            return DownloadDataTaskAsync(address);
        }
        WebHeaderCollection IWebClient.Headers
        {
            get => Headers;
            set => Headers = value;
        }
        WebHeaderCollection IWebClient.ResponseHeaders => ResponseHeaders;

        event System.ComponentModel.AsyncCompletedEventHandler IWebClient.DownloadFileCompleted
        {
            add => DownloadFileCompleted += value;
            remove => DownloadFileCompleted -= value;
        }
        event DownloadProgressChangedEventHandler IWebClient.DownloadProgressChanged
        {
            add => DownloadProgressChanged += value;
            remove => DownloadProgressChanged -= value;
        }
    }
}
