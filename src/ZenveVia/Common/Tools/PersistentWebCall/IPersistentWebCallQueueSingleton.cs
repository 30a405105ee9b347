/*
 * Holds one shared web call queue, started with a maximum number of tries, a delay and an optional
 * cancel token.
 */
using System;
using System.Threading;

namespace ZenveVia.Common.Tools.PersistentWebCall
{
    public interface IPersistentWebCallQueueSingleton
    {
        IPersistentWebCallQueue Instance { get; }

        void StartPersistentWebCallQueue(int maximumTimesTried, TimeSpan delay, CancellationToken? cancelToken = null);
    }
}
