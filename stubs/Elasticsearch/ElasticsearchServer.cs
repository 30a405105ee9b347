// Stand-in for an Elasticsearch 7.17 server, which this machine does not have: a loopback HTTP
// listener that the tests compile in. It answers the client's product and version probes as such
// a server does, accepts `_bulk` posts, and keeps the documents it received by index.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ElasticsearchStub
{
    public sealed class ElasticsearchServer : IDisposable
    {
        private const string Version = "7.17.0";
        private readonly HttpListener _listener = new();
        private readonly ConcurrentDictionary<string, ConcurrentQueue<JsonObject>> _documents = new();

        public ElasticsearchServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        public IReadOnlyList<JsonObject> Documents(string index) =>
            _documents.TryGetValue(index, out var documents) ? documents.ToList() : new List<JsonObject>();

        public int DocumentCount => _documents.Values.Sum(documents => documents.Count);

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                using var response = context.Response;
                response.ContentType = "application/json";
                response.Headers["X-elastic-product"] = "Elasticsearch";
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
                var answer = path switch
                {
                    "" => $"{{\"name\":\"stub\",\"cluster_name\":\"stub\",\"version\":{{\"number\":\"{Version}\",\"build_flavor\":\"default\"}},\"tagline\":\"You Know, for Search\"}}",
                    "/_cat/nodes" => $"[{{\"v\":\"{Version}\"}}]",
                    _ when path.EndsWith("/_bulk", StringComparison.Ordinal) => Bulk(body),
                    _ => null
                };

                response.StatusCode = answer == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(answer ?? "{}");
                await response.OutputStream.WriteAsync(bytes);
            }
        }

        // Pairs of lines: an action naming the index, then the document.
        private string Bulk(string body)
        {
            // Every action line is taken to be followed by a document, and its _index is read from
            // that line. Elasticsearch differs: a delete action has no document line, and the
            // index may come from the URL path.
            var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var items = new JsonArray();
            for (var i = 0; i + 1 < lines.Length; i += 2)
            {
                var action = JsonNode.Parse(lines[i])!.AsObject().First();
                var index = (string)action.Value!["_index"]!;
                _documents.GetOrAdd(index, _ => new ConcurrentQueue<JsonObject>()).Enqueue(JsonNode.Parse(lines[i + 1])!.AsObject());
                items.Add(new JsonObject { [action.Key] = new JsonObject { ["_index"] = index, ["status"] = 201 } });
            }

            // Every item is reported as created with status 201 and errors false, unlike
            // Elasticsearch, which reports failures per item.
            return new JsonObject { ["took"] = 1, ["errors"] = false, ["items"] = items }.ToJsonString();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
