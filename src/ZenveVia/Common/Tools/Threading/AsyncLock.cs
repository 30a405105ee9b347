/*
 * Provides a mutual-exclusion lock that works from both async and blocking code, backed by a
 * one-permit semaphore. Lock and LockAsync wait on a token that fires when either the caller's
 * token or the lock's own disposal source is cancelled. Both return a handle whose Dispose gives
 * the permit back. Disposing the lock cancels every pending wait and then disposes the semaphore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools.Threading
{
    public sealed class AsyncLock : IAsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private readonly CancellationTokenSource _disposal = new();

        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
        {
            // The second value is non-null only when a linked source was created; that source then
            // belongs to the returned handle, which disposes it on unlock.
            var (token, extra) = MakeLinkedCancellationToken(cancellationToken);
            try
            {
                await _semaphore.WaitAsync(token).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed wait took no permit, so only the linked source needs
                // disposing before the exception propagates.
                extra?.Dispose();
                throw;
            }
            return new Unlock(this, extra);
        }
        public IDisposable Lock(CancellationToken cancellationToken = default)
        {
            var (token, extra) = MakeLinkedCancellationToken(cancellationToken);
            try
            {
                _semaphore.Wait(token);
            }
            catch
            {
                extra?.Dispose();
                throw;
            }
            return new Unlock(this, extra);
        }

        private (CancellationToken, IDisposable) MakeLinkedCancellationToken(CancellationToken cancellationToken)
        {
            // A caller token that can never be cancelled needs no linking, so the shared disposal
            // token is used directly and nothing is handed back for disposal.
            bool extra = cancellationToken.CanBeCanceled;
            var cancellationTokenSource = extra 
                ? CancellationTokenSource.CreateLinkedTokenSource(_disposal.Token, cancellationToken) 
                : _disposal;
            return (cancellationTokenSource.Token, extra ? cancellationTokenSource : null );
        }

        public void Dispose()
        {
            try
            {
                _disposal.Cancel();
            }
            catch (Exception e)
            {
                Serilog.Log.Warning(e, "AsyncLock was disposed while having some threads awaiting on the lock");
            }
            _semaphore.Dispose();
        }

        private void Release()
        {
            try
            {
                // Swallowing ObjectDisposedException lets a handle be disposed after the lock
                // itself without throwing.
                _semaphore.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private sealed class Unlock : IDisposable
        {
            private AsyncLock _owner;
            private IDisposable _extra;

            public Unlock(AsyncLock owner, IDisposable extra)
            {
                _owner = owner;
                _extra = extra;
            }

            public void Dispose()
            {
                // Interlocked.Exchange turns a second Dispose into a no-op, so each handle
                // releases the permit at most once.
                Interlocked.Exchange(ref _owner, null)?.Release();
                Interlocked.Exchange(ref _extra, null)?.Dispose();
            }
        }
    }
}
