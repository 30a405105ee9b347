/*
 * Checks that AsyncLock admits one holder at a time. A second LockAsync stays pending until the
 * first lock is disposed, and a cancelled waiter throws without leaving the lock taken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZenveVia.Common.Tools.Threading;

namespace ZenveVia.Common.Tools.Tests
{
    public class AsyncLockTests
    {
        [Fact]
        public async Task SecondLockWaitsForTheFirst()
        {
            var asyncLock = new AsyncLock();
            var first = await asyncLock.LockAsync();

            var second = asyncLock.LockAsync();
            await Task.Delay(100);
            Assert.False(second.IsCompleted);

            first.Dispose();
            (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        }

        [Fact]
        public async Task CancelledWaiterThrowsAndLeavesTheLockFree()
        {
            var asyncLock = new AsyncLock();
            var held = await asyncLock.LockAsync();
            using var cancellation = new CancellationTokenSource();

            var waiter = asyncLock.LockAsync(cancellation.Token);
            cancellation.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiter);

            held.Dispose();
            // The token cancels after 5 seconds, so a lock still held because of the cancelled
            // waiter fails the test instead of hanging it.
            using var next = asyncLock.Lock(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        }
    }
}
