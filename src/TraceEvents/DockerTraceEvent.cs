using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEvents
{
    /// <summary>
    /// An event of Docker's ETW provider that carries a CDF record logged inside a container: its
    /// time, module, process, thread and CPU come from the payload, not from the event's header,
    /// and the record's own trace number is kept as the metadata TraceNumber.
    /// </summary>
    public sealed class DockerTraceEvent : CdfNetTraceEvent
    {
        public static new readonly Guid ProviderGuid = new Guid("a3693192-9ed6-46d2-a981-f8226c8363bd");

        public DockerTraceEvent(TraceEvent traceEvent) : base(traceEvent)
        {
            Timestamp = DateTime.Parse(ReadString("Timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            ModuleName = ReadString("ModuleName");
            ProcessId = ReadInt("ProcessId");
            ThreadId = ReadInt("ThreadId");
            Cpu = ReadInt("Cpu");
            Metadata = ReadMetadata(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["TraceNumber"] = ReadInt("TraceNumber").ToString(CultureInfo.InvariantCulture) });
        }

        public override DateTime Timestamp { get; }
        public override string ModuleName { get; }
        public override int ProcessId { get; }
        public override int ThreadId { get; }
        public override int Cpu { get; }
    }
}
