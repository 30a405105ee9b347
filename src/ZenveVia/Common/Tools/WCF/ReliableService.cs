/*
 * Wraps calls to a WCF channel in a retry loop. The channel is created lazily from the factory,
 * and any exception from a call closes or aborts that channel and discards it, so the next attempt
 * builds a fresh one. Attempts pause with a growing delay, and the last failure is rethrown. Close
 * tears down the channel and then the factory, after which calls fail until their retries run out.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace ZenveVia.Common.Tools.WCF
{
    public abstract class ReliableService<T> : IDisposable where T : class
    {
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);
        private const int defaultTryCount = 3;
        private const int defaultTimeoutMilliseconds = 100;

        private ChannelFactory<T> factory;
        private T channel;

        protected ReliableService(ChannelFactory<T> factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        protected void TryCall(Action<T> lambda, int tryCount = defaultTryCount, int timeoutMilliseconds = defaultTimeoutMilliseconds)
        {
            // The action is adapted to the generic overload by returning a dummy 0.
            TryCall(channelArg =>
            {
                lambda(channelArg);
                return 0;
            }, tryCount, timeoutMilliseconds);
        }

        protected TResult TryCall<TResult>(Func<T, TResult> lambda, int tryCount = defaultTryCount, int timeoutMilliseconds = defaultTimeoutMilliseconds)
        {
            for (int iteration = 1; ; iteration++)
            {
                try
                {
                    if (channel == null)
                    {
                        // After Close the factory is null, so this exception is raised inside the
                        // try and is logged and retried like any failed call.
                        channel = factory?.CreateChannel() ?? throw new Exception($@"ReliableService of {typeof(T)} is disposed.");
                    }

                    return lambda(channel);
                }
                catch (Exception e)
                {
                    Serilog.Log.Warning($@"WCF call is failed by {iteration} attempt.
{e.ToStringWithoutStack()}");

                    try
                    {
                        (channel as ICommunicationObject)?.Close(CloseTimeout);
                    }
                    catch
                    {
                        (channel as ICommunicationObject)?.Abort();
                    }

                    channel = default;

                    // A tryCount of 1 or less rethrows the first failure without any wait.
                    if (iteration >= tryCount)
                        throw;
                }

                // This is reached only after a caught failure, and the delay grows linearly: with
                // the defaults of 3 attempts and 100 ms it waits 100 ms, then 200 ms, and the
                // third failure is rethrown.
                Thread.Sleep(iteration * timeoutMilliseconds);
            }
        }

        public void Close()
        {
            if (channel != null)
            {
                try
                {
                    (channel as ICommunicationObject)?.Close();
                }
                catch
                {
                    (channel as ICommunicationObject)?.Abort();
                }
                (channel as IDisposable)?.Dispose();
                channel = null;
            }

            if (factory != null)
            {
                factory.Close();
                (factory as IDisposable)?.Dispose();
                factory = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
