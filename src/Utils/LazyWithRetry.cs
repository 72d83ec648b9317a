/*
 * Abstract base that exposes only a shared default retry interval of 30 seconds.
 */
using System;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils
{
    public abstract class LazyWithRetry
    {
        public static TimeSpan DefaultRetryInterval { get; } = TimeSpan.FromSeconds(30);

        protected LazyWithRetry()
        {
        }
    }
}
