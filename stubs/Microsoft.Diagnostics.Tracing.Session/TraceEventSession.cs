// Stand-in for Microsoft.Diagnostics.Tracing.Session (the TraceEvent library): a trace session of
// the ETW stand-in (see EtwBus). It holds what it receives in its buffer and hands the buffer on
// when it fills, on its flush timer and on Flush(): to its ETWTraceEventSource, or, with a file
// name, to that file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Microsoft.Diagnostics.Tracing.Session
{
    [Flags]
    public enum TraceEventSessionOptions
    {
        Create = 1,
        Attach = 2,
    }

    /// <summary>
    /// Has no members in this stub, and EnableProvider ignores its options argument; in the library
    /// this class carries settings such as StacksEnabled.
    /// </summary>
    public sealed class TraceEventProviderOptions
    {
    }

    public sealed class TraceEventSession : IDisposable
    {
        private static readonly Dictionary<string, TraceEventSession> ActiveSessions = new Dictionary<string, TraceEventSession>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new object();
        private readonly UdpClient _receiver;
        private readonly Thread _receiveThread;
        private readonly Dictionary<Guid, EtwBus.Enabled> _providers = new Dictionary<Guid, EtwBus.Enabled>();
        private readonly string _fileName;
        private List<byte[]> _buffer = new List<byte[]>();
        private int _bufferBytes;
        private Timer _flushTimer;
        private int _fileNumber = 1;
        private bool _disposed;

        internal BlockingCollection<TraceEvent> Delivered { get; } = new BlockingCollection<TraceEvent>();

        /// <summary>
        /// With a file name the events go to that file; a "%d" in it makes a new file, numbered
        /// 1, 2, ..., each time the current one reaches MaximumFileMB.
        /// </summary>
        public TraceEventSession(string sessionName, string fileName = null, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
        {
            // The options argument is ignored here, and every call replaces an active session of
            // the same name; in the library, Attach joins an existing session instead.
            SessionName = sessionName;
            _fileName = fileName;
            _receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            lock (ActiveSessions)
            {
                ActiveSessions.TryGetValue(sessionName, out var previous);
                previous?.Dispose();
                ActiveSessions[sessionName] = this;
            }
            if (_fileName != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CurrentFileName));
                File.Create(CurrentFileName).Dispose();
            }
            WriteSessionFile();
            _receiveThread = new Thread(ReceiveThread) { IsBackground = true, Name = "TraceEventSession " + sessionName };
            _receiveThread.Start();
        }

        public string SessionName { get; }
        /// <summary>
        /// Never read in this stub, where Dispose always ends the session; in the library a false
        /// value leaves the ETW session running after Dispose.
        /// </summary>
        public bool StopOnDispose { get; set; }
        public int BufferQuantumKB { get; set; } = 64;
        /// <summary>
        /// Never read in this stub; in the library it sets the session's buffer memory.
        /// </summary>
        public int BufferSizeMB { get; set; } = 64;
        public int MaximumFileMB { get; set; } = 100;

        public string CurrentFileName => _fileName?.Replace("%d", _fileNumber.ToString(CultureInfo.InvariantCulture));

        internal static TraceEventSession GetActiveSession(string sessionName)
        {
            lock (ActiveSessions)
            {
                return ActiveSessions.TryGetValue(sessionName, out var session) ? session : null;
            }
        }

        /// <summary>
        /// Enables, or with other settings enables again, a provider for this session.
        /// </summary>
        public bool EnableProvider(Guid providerGuid, TraceEventLevel providerLevel = TraceEventLevel.Verbose, ulong matchAnyKeywords = ulong.MaxValue, TraceEventProviderOptions options = null)
        {
            lock (_lock)
            {
                var wasEnabled = _providers.ContainsKey(providerGuid);
                _providers[providerGuid] = new EtwBus.Enabled { Guid = providerGuid, Level = providerLevel, Keywords = matchAnyKeywords };
                WriteSessionFile();
                return wasEnabled;
            }
        }

        public void DisableProvider(Guid providerGuid)
        {
            lock (_lock)
            {
                _providers.Remove(providerGuid);
                WriteSessionFile();
            }
        }

        /// <summary>
        /// Hands the buffer on every interval; 0 or less turns the timer off.
        /// </summary>
        public void SetFlushTimer(int seconds)
        {
            lock (_lock)
            {
                _flushTimer?.Dispose();
                _flushTimer = seconds > 0 ? new Timer(_ => Flush(), null, seconds * 1000, seconds * 1000) : null;
            }
        }

        public void Flush()
        {
            List<byte[]> buffer;
            lock (_lock)
            {
                buffer = _buffer;
                _buffer = new List<byte[]>();
                _bufferBytes = 0;
                if (buffer.Count == 0 || _disposed)
                {
                    return;
                }
                if (_fileName != null)
                {
                    WriteToFile(buffer);
                    return;
                }
            }
            try
            {
                foreach (var data in buffer)
                {
                    using (var reader = new BinaryReader(new MemoryStream(data)))
                    {
                        Delivered.Add(TraceEvent.Read(reader));
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // The session ended while this buffer was handed on.
            }
        }

        private void WriteToFile(List<byte[]> buffer)
        {
            using (var stream = new FileStream(CurrentFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var writer = new BinaryWriter(stream))
            {
                foreach (var data in buffer)
                {
                    writer.Write(data.Length);
                    writer.Write(data);
                }
            }
            if (_fileName.Contains("%d") && new FileInfo(CurrentFileName).Length >= MaximumFileMB * 1024L * 1024L)
            {
                _fileNumber++;
                File.Create(CurrentFileName).Dispose();
            }
        }

        private void ReceiveThread()
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] data;
                try
                {
                    data = _receiver.Receive(ref remote);
                }
                catch (SocketException)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                bool full;
                lock (_lock)
                {
                    _buffer.Add(data);
                    _bufferBytes += data.Length;
                    full = _bufferBytes >= BufferQuantumKB * 1024;
                }
                if (full)
                {
                    Flush();
                }
            }
        }

        private void WriteSessionFile()
        {
            Directory.CreateDirectory(EtwBus.Folder);
            var lines = new[] { ((IPEndPoint)_receiver.Client.LocalEndPoint).Port.ToString(CultureInfo.InvariantCulture) }
                .Concat(_providers.Values.Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", p.Guid, (int)p.Level, p.Keywords)));
            var file = EtwBus.SessionFile(SessionName);
            var temp = file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllLines(temp, lines);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            File.Move(temp, file);
            EtwBus.Refresh();
        }

        /// <summary>
        /// Ends the session: what is still buffered is handed on, the session's file is removed
        /// and Process() returns.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _flushTimer?.Dispose();
                _flushTimer = null;
            }
            lock (ActiveSessions)
            {
                if (GetActiveSession(SessionName) == this)
                {
                    ActiveSessions.Remove(SessionName);
                    try
                    {
                        File.Delete(EtwBus.SessionFile(SessionName));
                    }
                    catch (IOException)
                    {
                    }
                    EtwBus.Refresh();
                }
            }
            Flush();
            lock (_lock)
            {
                _disposed = true;
            }
            _receiver.Close();
            Delivered.CompleteAdding();
        }
    }
}
