using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools.Tests
{
    // A loopback HTTP listener of the tests' own: it records the bodies it receives and answers
    // each request through the test's handler.
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<string, HttpListenerResponse, byte[]> _respond;

        public LoopbackServer(int port, Func<string, HttpListenerResponse, byte[]> respond)
        {
            _respond = respond;
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The loop is not awaited, so the constructor returns as soon as the listener has
            // started and requests can be sent right away.
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        public ConcurrentQueue<string> Bodies { get; } = new();

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding to port 0 lets the OS choose a free loopback port, which is read back before
            // the probe is stopped.
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    // The body is queued before the handler runs, so a test sees the request even
                    // when the handler answers with an error status.
                    Bodies.Enqueue(body);
                    using var response = context.Response;
                    var bytes = _respond(body, response);
                    await response.OutputStream.WriteAsync(bytes);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    // Exceptions end the loop only once the listener has stopped, as when Dispose
                    // closes it.
                    return;
                }
            }
        }

        public void Dispose() => _listener.Close();
    }
}
