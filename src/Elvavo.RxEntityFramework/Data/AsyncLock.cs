/*
 * Serializes async callers with a one-slot semaphore: LockAsync waits for the slot and returns a
 * handle whose Dispose frees it, so awaiting the handle in a using block holds the lock for that
 * block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elvavo.RxEntityFramework.Data
{
    public sealed class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        public async Task<IDisposable> LockAsync()
        {
            await _semaphore.WaitAsync();
            return new Handler(_semaphore);
        }
        private sealed class Handler : IDisposable
        {
            private readonly SemaphoreSlim _semaphore;
            private bool _disposed = false;

            public Handler(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
            }

            public void Dispose()
            {
                // A second Dispose on the same handle does nothing, so each handle releases the
                // slot once.
                if (!_disposed)
                {
                    _semaphore.Release();
                    _disposed = true;
                }
            }
        }
    }
}
