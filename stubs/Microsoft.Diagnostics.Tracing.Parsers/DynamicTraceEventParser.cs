// Stand-in for Microsoft.Diagnostics.Tracing.Parsers (the TraceEvent library): the parser that
// receives every event of the ETW stand-in that no other parser of the source claimed.
using System;

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public sealed class DynamicTraceEventParser
    {
        private readonly ETWTraceEventSource _source;

        public DynamicTraceEventParser(ETWTraceEventSource source)
        {
            _source = source;
        }

        public event Action<TraceEvent> All
        {
            add
            {
                _source.AddCallbackForUnhandledEvents(value);
            }
            remove
            {
                _source.RemoveCallbackForUnhandledEvents(value);
            }
        }
    }
}
