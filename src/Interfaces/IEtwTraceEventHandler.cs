/*
 * Lets a class receive TraceEvent instances through one handler.
 */
using Microsoft.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.Interfaces
{
    public interface IEtwTraceEventHandler
    {
        void OnHandleTraceEvent(TraceEvent traceEvent);
    }
}
