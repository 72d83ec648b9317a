using System;
using System.Threading;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils
{
    /// <summary>
    /// A value that is refreshed in the background. Value returns the cached value at once
    /// (default until the first refresh ends). After a success the next refresh comes after the
    /// refresh interval; after a failure onError(exception, lastValue, failureCount) gives the
    /// value to cache and the next try comes after DefaultRetryInterval. Dispose stops it for
    /// good, also when called from inside the factory.
    /// </summary>
    public sealed class LazyWithRetryAndAsyncRefresh<T> : LazyWithRetry, IDisposable
    {
        private readonly Func<T> _factory;
        private readonly TimeSpan _refreshInterval;
        private readonly Func<Exception, T, int, T> _onError;
        private readonly object _lock = new object();
        private readonly Timer _timer;
        private T _value;
        private int _failureCount;
        private int _refreshing;
        private bool _disposed;

        public LazyWithRetryAndAsyncRefresh(Func<T> factory, TimeSpan refreshInterval, Func<Exception, T, int, T> onError)
        {
            _factory = factory;
            _onError = onError;
            _refreshInterval = refreshInterval;
            // Created stopped; each refresh arms it once for the next one.
            _timer = new Timer(_ => RunRefresh(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public T Value
        {
            get
            {
                lock (_lock)
                {
                    return _value;
                }
            }
        }

        /// <summary>
        /// Starts a refresh on the thread pool and returns at once.
        /// </summary>
        public void Refresh()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
            }
            ThreadPool.QueueUserWorkItem(_ => RunRefresh());
        }

        private void RunRefresh()
        {
            // One refresh at a time: an overlapping one is dropped, the running one reschedules.
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
            {
                return;
            }
            TimeSpan next;
            try
            {
                lock (_lock)
                {
                    if (_disposed)
                    {
                        return;
                    }
                }
                // The factory runs outside the lock, so it may call Dispose.
                try
                {
                    var value = _factory();
                    lock (_lock)
                    {
                        _value = value;
                        _failureCount = 0;
                    }
                    next = _refreshInterval;
                }
                catch (Exception e)
                {
                    T lastValue;
                    int failureCount;
                    lock (_lock)
                    {
                        lastValue = _value;
                        failureCount = ++_failureCount;
                    }
                    var value = _onError(e, lastValue, failureCount);
                    lock (_lock)
                    {
                        _value = value;
                    }
                    next = DefaultRetryInterval;
                }
            }
            finally
            {
                Interlocked.Exchange(ref _refreshing, 0);
            }
            lock (_lock)
            {
                if (!_disposed)
                {
                    _timer.Change(next, Timeout.InfiniteTimeSpan);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _timer.Dispose();
            }
        }
    }
}
