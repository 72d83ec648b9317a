/*
 * Wraps an ETW event of the CDF message provider as an ICdfTraceRecord. The constructor reads each
 * CDF field from the payload by name as a string and parses it where needed, so one missing or
 * malformed field aborts construction. Header values come from the TraceEvent base through virtual
 * properties, which DockerTraceEvent overrides with payload values. ReadMetadata lets a derived
 * class seed entries that the payload's own metadata cannot replace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Microsoft.Diagnostics.Tracing;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEvents
{
    /// <summary>
    /// A CDF record event (CDFMessage6+): the CDF fields decoded from the event's payload, the
    /// time, process, thread, CPU and module from its header.
    /// </summary>
    public class CdfNetTraceEvent : TraceEvent, ICdfTraceRecord
    {
        /// <summary>
        /// Hides TraceEvent.ProviderGuid with the GUID the parser subscribes to.
        /// </summary>
        public static new readonly Guid ProviderGuid = TraceModule.CdfMessageGuid;

        /// <summary>
        /// Exposed only through the explicit ICdfTraceRecord.Level, because TraceEvent already has
        /// a Level property of type TraceEventLevel.
        /// </summary>
        private readonly int _level;

        /// <summary>
        /// Throws when the payload lacks a CDF field or holds one that does not parse.
        /// </summary>
        public CdfNetTraceEvent(TraceEvent traceEvent) : base(traceEvent)
        {
            Class = (CdfClass)ReadInt("Class");
            _level = ReadInt("Level");
            Ctx = ReadInt("Ctx");
            ErrorCode = ReadInt("ErrorCode");
            Message = ReadString("Message");
            FunctionName = ReadString("FunctionName");
            FileName = ReadString("FileName");
            LineNumber = ReadInt("LineNumber");
            // Starts from an empty case-insensitive dictionary, so of keys that differ only in
            // case the first one is kept.
            Metadata = ReadMetadata(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        public long TraceNumber { get; set; }
        public virtual DateTime Timestamp => TimeStamp;
        public int Ctx { get; }
        public virtual int ProcessId => ProcessID;
        public virtual int ThreadId => ThreadID;
        public virtual int Cpu => ProcessorNumber;
        public virtual string ModuleName => ProviderName;
        public CdfClass Class { get; }
        int ICdfTraceRecord.Level => _level;
        public int ErrorCode { get; }
        public string Message { get; }
        public string FunctionName { get; }
        public string FileName { get; }
        public int LineNumber { get; }
        public IReadOnlyDictionary<string, string> Metadata { get; protected set; }

        public ICdfTraceRecord Clone() => new CdfTraceRecord(this);

        /// <summary>
        /// A null field throws FormatException, but a payload value that is not a string throws
        /// InvalidCastException.
        /// </summary>
        protected string ReadString(string name) => (string)PayloadByName(name) ?? throw new FormatException("The event has no payload field " + name);

        /// <summary>
        /// Invariant culture with NumberStyles.Integer: " -12 " parses, "1,000" and "0x10" throw
        /// FormatException, and a value beyond the int range throws OverflowException.
        /// </summary>
        protected int ReadInt(string name) => int.Parse(ReadString(name), NumberStyles.Integer, CultureInfo.InvariantCulture);

        protected IReadOnlyDictionary<string, string> ReadMetadata(Dictionary<string, string> metadata)
        {
            // Keys already present win: with TraceNumber seeded as 7, a payload entry
            // TraceNumber=9 is skipped.
            foreach (var item in CdfTraceRecord.ParseMetadata(ReadString("Metadata")).Where(item => !metadata.ContainsKey(item.Key)))
            {
                metadata.Add(item.Key, item.Value);
            }
            return new ReadOnlyDictionary<string, string>(metadata);
        }
    }
}
