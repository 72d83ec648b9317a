/*
 * Contract through which the service drives a capture session: each Can flag gates the matching
 * custom command, OnStart and OnStop bracket the session, and Dispose follows OnStop.
 */
using System;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.Interfaces
{
    /// <summary>
    /// A capture session of the service: CsvSession or EtlSession.
    /// </summary>
    public interface ICaptureSession : IDisposable
    {
        bool CanFlush { get; }
        bool CanRotate { get; }
        bool CanApplyConfig { get; }
        bool CanStop { get; }

        void OnStart(Action action);
        void Flush();
        void Rotate();
        void ApplyConfig(bool force);
        void Stop();
        void OnStop();
        void CountErrors(ICdfTraceRecord cdfTraceRecord);
    }
}
