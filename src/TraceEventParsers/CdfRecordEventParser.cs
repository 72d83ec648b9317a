/*
 * Turns raw ETW events of one provider into typed CDF record events. The base constructor
 * subscribes its callback for the provider GUID on the source; each subclass supplies only its
 * GUID and a decode function that wraps the TraceEvent in its own type. Each decoded record goes
 * to the subscribers of CdfRecord.
 */
using System;
using Microsoft.Diagnostics.Tracing;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEventParsers
{
    /// <summary>
    /// Decodes every event of one provider GUID that the source delivers into a CDF record event
    /// and raises CdfRecord with it; a payload that can't be decoded is traced as an error and
    /// skipped.
    /// </summary>
    public abstract class CdfRecordEventParser<T> where T : TraceEvent
    {
        private readonly TraceModule _traceModule;
        private readonly Func<TraceEvent, T> _decode;

        protected CdfRecordEventParser(ETWTraceEventSource source, TraceModule traceModule, Guid providerGuid, Func<TraceEvent, T> decode)
        {
            // Checked before subscribing, so a null module fails construction instead of failing
            // later inside the callback.
            _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
            _decode = decode;
            // Events can arrive as soon as the source processes, even before anyone subscribes to
            // CdfRecord; such records are decoded and then dropped.
            source.AddCallbackForProvider(providerGuid, OnTraceEvent);
        }

        public event Action<T> CdfRecord;

        private void OnTraceEvent(TraceEvent traceEvent)
        {
            T cdfRecord;
            try
            {
                // Any exception from decode is caught, such as the FormatException the record
                // constructors throw on a missing or bad field; only its message is logged.
                cdfRecord = _decode(traceEvent);
            }
            catch (Exception e)
            {
                _traceModule.TraceError("{0} - Skipped an event of {1} that can't be decoded. Error: {2}", GetType().Name, traceEvent.ProviderName, e.Message);
                return;
            }
            CdfRecord?.Invoke(cdfRecord);
        }
    }

    public sealed class CdfNetTraceEventParser : CdfRecordEventParser<TraceEvents.CdfNetTraceEvent>
    {
        public CdfNetTraceEventParser(ETWTraceEventSource source, TraceModule traceModule)
            : base(source, traceModule, TraceEvents.CdfNetTraceEvent.ProviderGuid, traceEvent => new TraceEvents.CdfNetTraceEvent(traceEvent))
        {
        }
    }

    public sealed class DockerEtwEventParser : CdfRecordEventParser<TraceEvents.DockerTraceEvent>
    {
        public DockerEtwEventParser(ETWTraceEventSource source, TraceModule traceModule)
            : base(source, traceModule, TraceEvents.DockerTraceEvent.ProviderGuid, traceEvent => new TraceEvents.DockerTraceEvent(traceEvent))
        {
        }
    }
}
