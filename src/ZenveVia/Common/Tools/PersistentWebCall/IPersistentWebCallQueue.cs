/*
 * Sends JSON web calls, each given a URL, an HTTP method and optional params. The calls differ in
 * how they return the reply: as an object, as a typed T, or not at all.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools.PersistentWebCall
{
    public interface IPersistentWebCallQueue : IDisposable
    {
        Task<Result<object>> TrySendReceiveJson(string url, HttpMethod method, object @params = null);
        Task<Result<T>> TrySendReceiveJson<T>(string url, HttpMethod method, object @params = null);
        Task<Result> TrySendJson(string url, HttpMethod method, object @params = null);
    }
}
