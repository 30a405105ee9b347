/*
 * Holds a lazily built PersistentWebCallQueue. Starting only stores the settings; the queue, with
 * its registry load and its background loop, is created on the first read of Instance. Calling
 * start again replaces the Lazy, so reads after that build a new queue with the new settings.
 */
using System;
using System.Threading;
using Serilog;

namespace ZenveVia.Common.Tools.PersistentWebCall
{
    public class PersistentWebCallQueueSingleton : IPersistentWebCallQueueSingleton
    {
        private readonly IBrinefenRegistryServiceBase _brinefenRegistryServiceBase;

        private Lazy<IPersistentWebCallQueue> _persistentWebCallQueueLazy;

        public IPersistentWebCallQueue Instance
        {
            get
            {
                // Can return null if StartPersistentWebCallQueue wasn't called
                if (_persistentWebCallQueueLazy == null)
                {
                    Log.Warning($"{nameof(StartPersistentWebCallQueue)} should be called before accessing {nameof(PersistentWebCallQueueSingleton)}.{nameof(Instance)}");
                    return null;
                }

                // Lazy's default thread-safe mode makes concurrent first reads build a single
                // queue.
                return _persistentWebCallQueueLazy.Value;
            }
        }

        public PersistentWebCallQueueSingleton(IBrinefenRegistryServiceBase brinefenRegistryServiceBase)
        {
            _brinefenRegistryServiceBase = brinefenRegistryServiceBase;
        }

        public void StartPersistentWebCallQueue(int maximumTimesTried, TimeSpan delay, CancellationToken? cancelToken = null)
        {
            // The settings and the optional token are captured here and used only when the queue
            // is first built.
            _persistentWebCallQueueLazy =
                new Lazy<IPersistentWebCallQueue>(
                    () => new PersistentWebCallQueue(_brinefenRegistryServiceBase, maximumTimesTried, delay, cancelToken));
        }
    }
}
