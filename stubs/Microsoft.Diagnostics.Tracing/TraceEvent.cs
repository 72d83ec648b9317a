// Stand-in for Microsoft.Diagnostics.Tracing (the TraceEvent library): Windows' event tracing
// can't be had here, so events travel between the processes of this machine over UDP on
// 127.0.0.1. A session lists its port and enabled providers in a file of EtwBus.Folder; a
// provider's event goes to every session that enabled its GUID at its level and keywords.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Microsoft.Diagnostics.Tracing
{
    public enum TraceEventLevel
    {
        Always = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Informational = 4,
        Verbose = 5,
    }

    /// <summary>
    /// Has only Session here; the library's enum also has other values, such as FileOnly, for
    /// reading a recorded file.
    /// </summary>
    public enum TraceEventSourceType
    {
        Session,
    }

    /// <summary>
    /// One event: the header fields of an ETW event and its payload (names and values).
    /// </summary>
    public class TraceEvent
    {
        private static long _nextEventIndex;

        /// <summary>
        /// Public here, and it stamps the event with the local clock, this process, the managed
        /// thread ID and a running index. In the library TraceEvent is abstract, and these values
        /// come from the header of the recorded event; its ThreadID is the operating system's
        /// thread ID, not a managed one.
        /// </summary>
        public TraceEvent()
        {
            TimeStamp = DateTime.Now;
            ProcessID = Process.GetCurrentProcess().Id;
            ThreadID = Thread.CurrentThread.ManagedThreadId;
            EventIndex = Interlocked.Increment(ref _nextEventIndex);
        }

        protected TraceEvent(TraceEvent other)
        {
            ProviderGuid = other.ProviderGuid;
            ProviderName = other.ProviderName;
            ID = other.ID;
            EventName = other.EventName;
            Task = other.Task;
            TaskName = other.TaskName;
            Opcode = other.Opcode;
            OpcodeName = other.OpcodeName;
            Channel = other.Channel;
            Keywords = other.Keywords;
            Level = other.Level;
            TimeStamp = other.TimeStamp;
            ProcessID = other.ProcessID;
            ThreadID = other.ThreadID;
            ProcessorNumber = other.ProcessorNumber;
            ActivityID = other.ActivityID;
            EventIndex = other.EventIndex;
            FormattedMessage = other.FormattedMessage;
            PayloadNames = other.PayloadNames;
            PayloadValues = other.PayloadValues;
            Source = other.Source;
        }

        /// <summary>
        /// These header properties are settable here, unlike the library, where they are read-only
        /// and the parser fills them from the event record.
        /// </summary>
        public Guid ProviderGuid { get; set; }
        public string ProviderName { get; set; }
        public int ID { get; set; }
        public string EventName { get; set; }
        public int Task { get; set; }
        public string TaskName { get; set; }
        public int Opcode { get; set; }
        public string OpcodeName { get; set; }
        public int Channel { get; set; }
        public ulong Keywords { get; set; }
        public TraceEventLevel Level { get; set; }
        public DateTime TimeStamp { get; set; }
        public int ProcessID { get; set; }
        public int ThreadID { get; set; }
        public int ProcessorNumber { get; set; }
        public Guid ActivityID { get; set; }
        public long EventIndex { get; set; }
        public string FormattedMessage { get; set; }
        public string[] PayloadNames { get; set; } = new string[0];
        public string[] PayloadValues { get; set; } = new string[0];
        public ETWTraceEventSource Source { get; internal set; }

        /// <summary>
        /// Gives a string here, because every payload value is kept as text. The library gives each
        /// field in its own type, so an integer field comes back as an int.
        /// </summary>
        public object PayloadValue(int index) => PayloadValues[index];

        /// <summary>
        /// The value of the named payload field, or null when the event has none.
        /// </summary>
        public object PayloadByName(string name)
        {
            var index = Array.IndexOf(PayloadNames, name);
            return index < 0 ? null : PayloadValues[index];
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(ProviderGuid.ToByteArray());
            writer.Write(ProviderName ?? string.Empty);
            writer.Write(ID);
            writer.Write(EventName ?? string.Empty);
            writer.Write(Task);
            writer.Write(TaskName ?? string.Empty);
            writer.Write(Opcode);
            writer.Write(OpcodeName ?? string.Empty);
            writer.Write(Channel);
            writer.Write(Keywords);
            writer.Write((int)Level);
            writer.Write(TimeStamp.ToUniversalTime().Ticks);
            writer.Write(ProcessID);
            writer.Write(ThreadID);
            writer.Write(ProcessorNumber);
            writer.Write(ActivityID.ToByteArray());
            writer.Write(EventIndex);
            writer.Write(FormattedMessage ?? string.Empty);
            writer.Write(PayloadNames.Length);
            for (var i = 0; i < PayloadNames.Length; i++)
            {
                writer.Write(PayloadNames[i] ?? string.Empty);
                writer.Write(PayloadValues[i] ?? string.Empty);
            }
        }

        internal static TraceEvent Read(BinaryReader reader)
        {
            var traceEvent = new TraceEvent
            {
                ProviderGuid = new Guid(reader.ReadBytes(16)),
                ProviderName = reader.ReadString(),
                ID = reader.ReadInt32(),
                EventName = reader.ReadString(),
                Task = reader.ReadInt32(),
                TaskName = reader.ReadString(),
                Opcode = reader.ReadInt32(),
                OpcodeName = reader.ReadString(),
                Channel = reader.ReadInt32(),
                Keywords = reader.ReadUInt64(),
                Level = (TraceEventLevel)reader.ReadInt32(),
                TimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc).ToLocalTime(),
                ProcessID = reader.ReadInt32(),
                ThreadID = reader.ReadInt32(),
                ProcessorNumber = reader.ReadInt32(),
                ActivityID = new Guid(reader.ReadBytes(16)),
                EventIndex = reader.ReadInt64(),
                FormattedMessage = reader.ReadString(),
            };
            var count = reader.ReadInt32();
            traceEvent.PayloadNames = new string[count];
            traceEvent.PayloadValues = new string[count];
            for (var i = 0; i < count; i++)
            {
                traceEvent.PayloadNames[i] = reader.ReadString();
                traceEvent.PayloadValues[i] = reader.ReadString();
            }
            return traceEvent;
        }
    }

    /// <summary>
    /// The providers' side of the stand-in: finds the sessions that enabled a provider and sends
    /// them its events.
    /// </summary>
    public static class EtwBus
    {
        internal sealed class Enabled
        {
            public Guid Guid;
            public TraceEventLevel Level;
            public ulong Keywords;
        }

        internal sealed class SessionEntry
        {
            public int Port;
            public List<Enabled> Providers = new List<Enabled>();
        }

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "EtwStandIn");

        private static readonly object Lock = new object();
        private static readonly UdpClient Sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private static List<SessionEntry> _sessions = new List<SessionEntry>();
        private static DateTime _readAt = DateTime.MinValue;

        /// <summary>
        /// True when a session enabled the provider for an event of this level and keywords.
        /// </summary>
        public static bool IsEnabled(Guid providerGuid, TraceEventLevel level, ulong keywords) =>
            GetSessions().Any(s => s.Providers.Any(p => Passes(p, providerGuid, level, keywords)));

        /// <summary>
        /// Sends the event to every session that enabled providerGuid (the GUID sessions enable,
        /// which for a classic event differs from the event's own ProviderGuid) at the event's
        /// level and keywords. An event that no session wants goes nowhere.
        /// </summary>
        public static void WriteEvent(Guid providerGuid, TraceEvent traceEvent)
        {
            byte[] data = null;
            foreach (var session in GetSessions())
            {
                if (!session.Providers.Any(p => Passes(p, providerGuid, traceEvent.Level, traceEvent.Keywords)))
                {
                    continue;
                }
                if (data == null)
                {
                    using (var stream = new MemoryStream())
                    using (var writer = new BinaryWriter(stream))
                    {
                        traceEvent.Write(writer);
                        writer.Flush();
                        data = stream.ToArray();
                    }
                }
                try
                {
                    lock (Sender)
                    {
                        Sender.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, session.Port));
                    }
                }
                catch (SocketException)
                {
                    // A session that ended without removing its file.
                }
            }
        }

        private static bool Passes(Enabled enabled, Guid providerGuid, TraceEventLevel level, ulong keywords) =>
            enabled.Guid == providerGuid &&
            (enabled.Level == TraceEventLevel.Always || level == TraceEventLevel.Always || level <= enabled.Level) &&
            (enabled.Keywords == 0 || keywords == 0 || (enabled.Keywords & keywords) != 0);

        /// <summary>
        /// The session files, read again at most every 100 ms.
        /// </summary>
        private static List<SessionEntry> GetSessions()
        {
            lock (Lock)
            {
                if (DateTime.UtcNow - _readAt < TimeSpan.FromMilliseconds(100))
                {
                    return _sessions;
                }
                var sessions = new List<SessionEntry>();
                if (Directory.Exists(Folder))
                {
                    foreach (var file in Directory.GetFiles(Folder, "*.session"))
                    {
                        try
                        {
                            sessions.Add(ParseSessionFile(File.ReadAllLines(file)));
                        }
                        catch (Exception)
                        {
                            // Being rewritten, or removed, right now.
                        }
                    }
                }
                _sessions = sessions;
                _readAt = DateTime.UtcNow;
                return sessions;
            }
        }

        internal static void Refresh()
        {
            lock (Lock)
            {
                _readAt = DateTime.MinValue;
            }
        }

        internal static SessionEntry ParseSessionFile(string[] lines)
        {
            var entry = new SessionEntry { Port = int.Parse(lines[0], CultureInfo.InvariantCulture) };
            foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
            {
                var parts = line.Split(' ');
                entry.Providers.Add(new Enabled
                {
                    Guid = Guid.Parse(parts[0]),
                    Level = (TraceEventLevel)int.Parse(parts[1], CultureInfo.InvariantCulture),
                    Keywords = ulong.Parse(parts[2], CultureInfo.InvariantCulture),
                });
            }
            return entry;
        }

        internal static string SessionFile(string sessionName) => Path.Combine(Folder, sessionName + ".session");
    }

    /// <summary>
    /// Reads the events of a live session: Process() hands each one to the callback registered
    /// for its ProviderGuid, and the others to the unhandled-events callbacks, until the session
    /// ends.
    /// </summary>
    public sealed class ETWTraceEventSource : IDisposable
    {
        private readonly Dictionary<Guid, Action<TraceEvent>> _callbacks = new Dictionary<Guid, Action<TraceEvent>>();
        private Action<TraceEvent> _unhandled;
        private readonly Session.TraceEventSession _session;

        public ETWTraceEventSource(string sessionName, TraceEventSourceType type)
        {
            _session = Session.TraceEventSession.GetActiveSession(sessionName)
                ?? throw new InvalidOperationException("No trace event session named " + sessionName);
        }

        public string SessionName => _session.SessionName;

        public void AddCallbackForProvider(Guid providerGuid, Action<TraceEvent> callback)
        {
            lock (_callbacks)
            {
                _callbacks.TryGetValue(providerGuid, out var existing);
                _callbacks[providerGuid] = existing + callback;
            }
        }

        public void AddCallbackForUnhandledEvents(Action<TraceEvent> callback)
        {
            lock (_callbacks)
            {
                _unhandled += callback;
            }
        }

        public void RemoveCallbackForUnhandledEvents(Action<TraceEvent> callback)
        {
            lock (_callbacks)
            {
                _unhandled -= callback;
            }
        }

        /// <summary>
        /// Blocks until the session is disposed.
        /// </summary>
        public void Process()
        {
            // Process returns nothing here, while the library's Process returns a bool.
            foreach (var traceEvent in _session.Delivered.GetConsumingEnumerable())
            {
                traceEvent.Source = this;
                Action<TraceEvent> callback;
                lock (_callbacks)
                {
                    if (!_callbacks.TryGetValue(traceEvent.ProviderGuid, out callback))
                    {
                        callback = _unhandled;
                    }
                }
                callback?.Invoke(traceEvent);
            }
        }

        /// <summary>
        /// Does nothing here, unlike the library, where disposing the source closes the trace it
        /// reads.
        /// </summary>
        public void Dispose()
        {
        }

        public override string ToString() => SessionName;
    }
}
