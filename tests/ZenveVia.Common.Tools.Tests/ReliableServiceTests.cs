/*
 * Checks ReliableService's retries with a WCF client whose BasicHttpBinding channel factory points
 * at a free loopback port where nothing listens, so every real call fails with a communication
 * error. EchoClient records each channel that TryCall passes to the delegate, which lets the tests
 * count the attempts and see which channels were used.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Xunit;
using ZenveVia.Common.Tools.WCF;

namespace ZenveVia.Common.Tools.Tests
{
    public class ReliableServiceTests
    {
        [ServiceContract]
        public interface IEcho
        {
            [OperationContract]
            string Echo(string text);
        }

        private sealed class EchoClient : ReliableService<IEcho>
        {
            public readonly List<IEcho> Channels = new();

            public EchoClient() : base(new ChannelFactory<IEcho>(new BasicHttpBinding(),
                new EndpointAddress($"http://127.0.0.1:{LoopbackServer.FreePort()}/echo")))
            {
            }

            /// <summary>
            /// tryCount is passed through unchanged; with 3, a failing call is attempted three
            /// times before the CommunicationException reaches the caller.
            /// </summary>
            public string Call(Func<IEcho, string> call, int tryCount) => TryCall(channel =>
            {
                Channels.Add(channel);
                return call(channel);
            }, tryCount, 10);
        }

        [Fact]
        public void CallIsRetriedOnFreshChannelsThenThrows()
        {
            using var client = new EchoClient();

            Assert.ThrowsAny<CommunicationException>(() => client.Call(channel => channel.Echo("hi"), 3));

            Assert.Equal(3, client.Channels.Count);
            // Three distinct channels show that each retry gets a fresh channel rather than
            // reusing a faulted one.
            Assert.Equal(3, new HashSet<IEcho>(client.Channels).Count);

            Assert.ThrowsAny<CommunicationException>(() => client.Call(channel => channel.Echo("hi"), 1));
            // A later call with one try adds one more distinct channel, 3 + 1 = 4, so channels are
            // not shared across calls either.
            Assert.Equal(4, new HashSet<IEcho>(client.Channels).Count);
        }

        [Fact]
        public void CallThatFailsOnceReturnsTheValueOfItsRetry()
        {
            using var client = new EchoClient();

            // The first attempt calls the dead endpoint and fails. On the retry Channels already
            // holds two entries, so the delegate returns without any network call, and that value
            // becomes the result.
            var value = client.Call(channel => client.Channels.Count == 1 ? channel.Echo("hi") : "second try", 3);

            Assert.Equal("second try", value);
            Assert.NotSame(client.Channels[0], client.Channels[1]);
        }
    }
}
