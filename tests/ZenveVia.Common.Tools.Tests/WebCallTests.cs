/*
 * Tests PersistentWebCallQueue against LoopbackServer instances and an in-memory store. A direct
 * call returns the parsed JSON answer. A failed call is saved to the store and resent in the
 * background once the server answers. Calls already in the store at start are sent, and a call
 * that keeps failing is removed after its maximum tries. The singleton wrapper is checked too,
 * along with gzip decoding in the client from WebClientUtils. Every queue is built with the same
 * 100 ms Delay, and Until polls a condition for up to 30 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenveVia.Common.Tools.PersistentWebCall;

namespace ZenveVia.Common.Tools.Tests
{
    public class WebCallTests
    {
        private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(100);

        // Keeps the calls by key, and in History what it was asked, in order, with the call's
        // TimesTried and JSON at that moment.
        private sealed class MemoryStore : IBrinefenRegistryServiceBase
        {
            /// <summary>
            /// Calls are keyed by WebCall.Key, so persisting the same call again replaces its entry
            /// instead of adding one.
            /// </summary>
            public readonly ConcurrentDictionary<Guid, WebCall> Calls = new();

            public readonly ConcurrentQueue<(string Action, int TimesTried, string Json)> History = new();

            /// <summary>
            /// Returns a copied list so the queue can enumerate it while calls are added or
            /// removed.
            /// </summary>
            public Result<IEnumerable<WebCall>> GetPersistedWebCalls() => Result.Success<IEnumerable<WebCall>>(Calls.Values.ToList());

            public void PersistWebCall(WebCall webCall)
            {
                Calls[webCall.Key] = webCall;
                History.Enqueue(("persist", webCall.TimesTried, webCall.Json));
            }

            public void RemoveWebCall(WebCall webCall)
            {
                Calls.TryRemove(webCall.Key, out _);
                History.Enqueue(("remove", webCall.TimesTried, webCall.Json));
            }
        }

        public class Sum
        {
            public int Total { get; set; }
        }

        /// <summary>
        /// Answers every request with the sum of the body's a and b fields; for example a=2 and b=3
        /// give {"total":5}.
        /// </summary>
        private static LoopbackServer SumServer(int port) => new(port, (body, _) =>
        {
            var request = JObject.Parse(body);
            return Encoding.UTF8.GetBytes($"{{\"total\":{(int)request["a"] + (int)request["b"]}}}");
        });

        private static async Task Until(Func<bool> condition)
        {
            // Polls every 50 ms until the condition holds or 30 seconds pass, then asserts it once
            // more, so a timeout fails the test.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                await Task.Delay(50);
            }

            Assert.True(condition());
        }

        [Fact]
        public async Task SendReceiveJsonReturnsTheAnswer()
        {
            using var server = SumServer(LoopbackServer.FreePort());
            using var queue = new PersistentWebCallQueue(new MemoryStore(), 3, Delay);

            // The answer {"total":5} is read into Sum, giving a Total of 5.
            var result = await queue.TrySendReceiveJson<Sum>(server.Url, HttpMethod.Post, new { a = 2, b = 3 });

            Assert.True(result.IsSuccess, result.IsFailure ? result.Error : "");
            Assert.Equal(5, result.Value.Total);
        }

        [Fact]
        public async Task FailedCallIsPersistedAndSentOnceTheServerIsUp()
        {
            var port = LoopbackServer.FreePort();
            var store = new MemoryStore();
            using var queue = new PersistentWebCallQueue(store, 100, Delay);

            // Nothing listens on the port yet, so the first send fails and the call is persisted
            // with TimesTried 1 and the body as compact JSON.
            var result = await queue.TrySendJson($"http://127.0.0.1:{port}/", HttpMethod.Post, new { a = 1, b = 1 });

            Assert.True(result.IsFailure);
            Assert.Equal(("persist", 1, "{\"a\":1,\"b\":1}"), store.History.First());

            // Starting the server on the same port lets the queue's background retries reach it;
            // the call is then removed from the store after one delivered body.
            using var server = SumServer(port);
            await Until(() => server.Bodies.Count == 1 && store.Calls.IsEmpty);
            Assert.Equal("{\"a\":1,\"b\":1}", server.Bodies.Single());
        }

        [Fact]
        public async Task CallsTheStoreHeldAtStartAreSent()
        {
            using var server = SumServer(LoopbackServer.FreePort());
            var store = new MemoryStore();
            // The call is stored before the queue exists, so only the queue's startup load can
            // pick it up.
            store.PersistWebCall(new WebCall(server.Url, HttpMethod.Post, "{\"a\":4,\"b\":5}"));

            using var queue = new PersistentWebCallQueue(store, 3, Delay);

            await Until(() => server.Bodies.Count == 1 && store.Calls.IsEmpty);
        }

        [Fact]
        public async Task CallIsDroppedAfterItsMaximumTries()
        {
            const int maximumTimesTried = 2;
            using var server = new LoopbackServer(LoopbackServer.FreePort(), (_, response) =>
            {
                // Every request gets status 500, so every try fails.
                response.StatusCode = 500;
                return Array.Empty<byte>();
            });
            var store = new MemoryStore();
            using var queue = new PersistentWebCallQueue(store, maximumTimesTried, Delay);

            var result = await queue.TrySendJson(server.Url, HttpMethod.Post, new { a = 1, b = 1 });

            Assert.True(result.IsFailure);
            // With a maximum of 2 the server sees two requests, the direct send and one retry. The
            // store is asked to persist once after the first failure and to remove after the
            // second, with no persist in between.
            await Until(() => server.Bodies.Count == maximumTimesTried
                && store.History.Select(entry => entry.Action).SequenceEqual(new[] { "persist", "remove" }));
            Assert.Empty(store.Calls);
        }

        [Fact]
        public void SingletonGivesOneQueueOnceStarted()
        {
            var singleton = new PersistentWebCallQueueSingleton(new MemoryStore());
            // Instance stays null until the queue has been started.
            Assert.Null(singleton.Instance);

            singleton.StartPersistentWebCallQueue(3, Delay);

            // Reading Instance twice gives the same queue, which is disposed when the test ends.
            using var queue = singleton.Instance;
            Assert.NotNull(queue);
            Assert.Same(queue, singleton.Instance);
        }

        [Fact]
        public async Task WebClientDecompressesGzipContent()
        {
            using var server = new LoopbackServer(LoopbackServer.FreePort(), (_, response) =>
            {
                response.AddHeader("Content-Encoding", "gzip");
                var compressed = new MemoryStream();
                // The gzip stream is disposed before ToArray so its final block is flushed into
                // compressed.
                using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
                {
                    gzip.Write(Encoding.UTF8.GetBytes("plain text"));
                }

                return compressed.ToArray();
            });
            using IWebClient client = (IWebClient)WebClientUtils.Create();

            // Because of the Content-Encoding header the client returns the decompressed bytes,
            // not the gzip data.
            var data = await client.DownloadDataTaskAsync(new Uri(server.Url));

            Assert.Equal("plain text", Encoding.UTF8.GetString(data));
        }
    }
}
