// Stand-in for the vendor's tracing library (Obrotro.Diagnostics.Tracing): an ETW (non-CDF) event
// to forward through SplunkSender or GrafanaLokiSender.
using System;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// One event: its time, provider, metadata (a TC, read when the event is sent) and message.
    /// </summary>
    public sealed class EventTrace
    {
        public EventTrace(DateTime timestamp, string providerName, TC metadata, string message)
        {
            Timestamp = timestamp;
            ProviderName = providerName;
            Metadata = metadata;
            Message = message;
        }

        /// <summary>The Splunk sourcetype of this event; when null the sender's own applies.</summary>
        public string SourceType { get; set; }

        internal DateTime Timestamp { get; }

        internal string ProviderName { get; }

        internal TC Metadata { get; }

        internal string Message { get; }
    }
}
