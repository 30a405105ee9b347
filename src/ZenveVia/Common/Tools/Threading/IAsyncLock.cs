/*
 * Takes a lock in an async form and a blocking form, both cancellable by a token and both
 * returning an IDisposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace ZenveVia.Common.Tools.Threading
{
    public interface IAsyncLock
    {
        Task<IDisposable> LockAsync(CancellationToken cancellationToken = default(CancellationToken));
        IDisposable Lock(CancellationToken cancellationToken = default(CancellationToken));
    }
}
