/*
 * Pins down how LazyWithRetryAndAsyncRefresh runs its factory. Refresh returns before the factory
 * finishes, and a value is refreshed again after each interval. A throwing factory hands its
 * exception and failure count to the error callback, whose result becomes the value. A Dispose
 * called from inside the factory stops later calls.
 */
using System;
using System.Threading;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// The refresh, failure and dispose-from-inside rules that the provisioning state rests on.
    /// </summary>
    public class LazyWithRetryAndAsyncRefreshTests
    {
        [Fact]
        public void ValueIsDefaultUntilTheFirstRefreshThenRefreshedEveryInterval()
        {
            var calls = 0;
            var gate = new ManualResetEventSlim();
            using var lazy = new LazyWithRetryAndAsyncRefresh<string>(() => { gate.Wait(); return "value " + Interlocked.Increment(ref calls); }, TimeSpan.FromMilliseconds(100), (e, last, count) => null);
            lazy.Refresh();
            // The factory is blocked on the gate, so Value still holds the default null; a Refresh
            // that ran the factory inline would never return here.
            Assert.Null(lazy.Value);
            gate.Set();
            // At 100 ms per refresh, three calls should come well inside the 10 s limit.
            ServiceHost.WaitUntil(() => Volatile.Read(ref calls) >= 3, "three refreshes", 10);
            Assert.StartsWith("value ", lazy.Value);
        }

        [Fact]
        public void AFailureGivesTheErrorValueAndWaitsTheRetryInterval()
        {
            var calls = 0;
            Exception error = null;
            var failures = 0;
            using var lazy = new LazyWithRetryAndAsyncRefresh<string>(
                () => { Interlocked.Increment(ref calls); throw new InvalidOperationException("broken"); },
                TimeSpan.FromMilliseconds(50),
                (e, last, count) => { error = e; failures = count; return "fallback"; });
            lazy.Refresh();
            ServiceHost.WaitUntil(() => lazy.Value == "fallback", "the error value", 10);
            // One second is far under the 30 s default retry interval asserted below, so a second
            // factory call here would mean the failure was not waited out.
            Thread.Sleep(1000);

            Assert.Equal(1, calls);
            Assert.Equal(1, failures);
            Assert.Equal("broken", error.Message);
            Assert.Equal(TimeSpan.FromSeconds(30), LazyWithRetry.DefaultRetryInterval);
        }

        [Fact]
        public void DisposeFromInsideTheFactoryEndsTheRefreshes()
        {
            var calls = 0;
            LazyWithRetryAndAsyncRefresh<string> lazy = null;
            lazy = new LazyWithRetryAndAsyncRefresh<string>(
                () =>
                {
                    // The second call disposes the very object running it and returns null; the
                    // 500 ms sleep below spans ten 50 ms intervals, so a third call would show in
                    // the count.
                    if (Interlocked.Increment(ref calls) == 2)
                    {
                        lazy.Dispose();
                        return null;
                    }
                    return "value";
                },
                TimeSpan.FromMilliseconds(50),
                (e, last, count) => null);
            lazy.Refresh();
            ServiceHost.WaitUntil(() => Volatile.Read(ref calls) == 2, "the disposing refresh", 10);
            Thread.Sleep(500);

            Assert.Equal(2, calls);
        }
    }
}
