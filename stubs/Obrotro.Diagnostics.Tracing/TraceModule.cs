// Stand-in for the vendor's tracing library (Obrotro.Diagnostics.Tracing): a trace module writes
// each trace as a CDF record event of the ETW stand-in. Sessions enable it by the module's
// provider GUID (keywords = its class, level = its level); the event carries the CDF message GUID
// as its ProviderGuid, the module's name as ProviderName and the CDF fields as payload.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Microsoft.Diagnostics.Tracing;

namespace Obrotro.Diagnostics.Tracing
{
    public class TraceModule
    {
        /// <summary>
        /// The ProviderGuid of every CDF record event, whatever module wrote it.
        /// </summary>
        public static readonly Guid CdfMessageGuid = new Guid("3a7e2c51-6b0d-4f8e-9c1a-5d2b8e4f7a60");

        /// <summary>
        /// The payload fields of a CDF record event, in order.
        /// </summary>
        public static readonly string[] CdfPayloadNames = { "Class", "Level", "Ctx", "ErrorCode", "Message", "FunctionName", "FileName", "LineNumber", "Metadata" };

        private readonly Guid _moduleGuid;

        public TraceModule(string name)
        {
            CdfModuleName = name ?? throw new ArgumentNullException(nameof(name));
            _moduleGuid = Rfc4122.GenerateGuidFromName(name);
        }

        public string CdfModuleName { get; }

        public string CdfModuleGuid => _moduleGuid.ToString();

        /// <summary>
        /// The CSV trace provider of this module, made from the TraceProvider.Csv.* app settings
        /// when first asked for.
        /// </summary>
        public CsvTraceOutput Csv { get; } = new CsvTraceOutput();

        public void TraceError(string format, params object[] args) => Trace(null, CdfClass.Error, TraceEventLevel.Error, format, args);
        public void TraceError(TC tc, string format, params object[] args) => Trace(tc, CdfClass.Error, TraceEventLevel.Error, format, args);
        public void TraceWarning(string format, params object[] args) => Trace(null, CdfClass.Warn, TraceEventLevel.Warning, format, args);
        public void TraceWarning(TC tc, string format, params object[] args) => Trace(tc, CdfClass.Warn, TraceEventLevel.Warning, format, args);
        public void TraceInformation(string format, params object[] args) => Trace(null, CdfClass.Info, TraceEventLevel.Informational, format, args);
        public void TraceInformation(TC tc, string format, params object[] args) => Trace(tc, CdfClass.Info, TraceEventLevel.Informational, format, args);
        public void TraceVerbose(string format, params object[] args) => Trace(null, CdfClass.Verbose, TraceEventLevel.Verbose, format, args);
        public void TraceVerbose(TC tc, string format, params object[] args) => Trace(tc, CdfClass.Verbose, TraceEventLevel.Verbose, format, args);

        /// <summary>
        /// Traces "Enter: text" now and "Exit: text" when disposed.
        /// </summary>
        public IDisposable TraceEntryExit(string format, params object[] args)
        {
            var text = Format(format, args);
            Trace(null, CdfClass.EntryExit, TraceEventLevel.Verbose, "Enter: " + text, null);
            return new OnDispose(_ => Trace(null, CdfClass.EntryExit, TraceEventLevel.Verbose, "Exit: " + text, null));
        }

        /// <summary>
        /// Traces the text when disposed, with "{Elapsed}" replaced by the time since this call.
        /// </summary>
        public IDisposable TracePerformance(string format, params object[] args)
        {
            var text = Format(format, args);
            return new OnDispose(elapsed => Trace(null, CdfClass.Performance, TraceEventLevel.Verbose, text.Replace("{Elapsed}", elapsed.ToString()), null));
        }

        /// <summary>
        /// Waits, at most 10 seconds, until a session has enabled this module; true when one has.
        /// </summary>
        public bool WaitForCaptureToStart()
        {
            var stopwatch = Stopwatch.StartNew();
            while (!EtwBus.IsEnabled(_moduleGuid, TraceEventLevel.Always, 0))
            {
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public void Trace(TC tc, CdfClass cdfClass, TraceEventLevel level, string format, params object[] args)
        {
            var keywords = (ulong)(uint)cdfClass;
            if (!EtwBus.IsEnabled(_moduleGuid, level, keywords))
            {
                // While no session has enabled the module, traces go straight to the CSV trace
                // provider, once made.
                if (!EtwBus.IsEnabled(_moduleGuid, TraceEventLevel.Always, 0))
                {
                    Csv.MadeTraceProvider?.OnHandleRecord(new CdfTraceRecord(0, DateTime.Now, 0, Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId, 0, CdfModuleName, cdfClass, 0, Format(format, args), null, null, 0, tc?.ToString()) { Level = (int)level });
                }
                return;
            }
            var message = Format(format, args);
            EtwBus.WriteEvent(_moduleGuid, new TraceEvent
            {
                ProviderGuid = CdfMessageGuid,
                ProviderName = CdfModuleName,
                EventName = "CdfMessage",
                Level = level,
                Keywords = keywords,
                FormattedMessage = message,
                PayloadNames = CdfPayloadNames,
                PayloadValues = new[]
                {
                    ((int)cdfClass).ToString(CultureInfo.InvariantCulture),
                    ((int)level).ToString(CultureInfo.InvariantCulture),
                    "0",
                    "0",
                    message,
                    string.Empty,
                    string.Empty,
                    "0",
                    tc?.ToString() ?? string.Empty,
                },
            });
        }

        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(", ", args);
            }
        }

        private sealed class OnDispose : IDisposable
        {
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private Action<TimeSpan> _action;

            public OnDispose(Action<TimeSpan> action) => _action = action;

            public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke(_stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Where a module's CSV trace provider is kept; settable to null. Traces of the module are
    /// written to it directly while no session has enabled the module.
    /// </summary>
    public sealed class CsvTraceOutput
    {
        private ICdfCaptureTraceRecordHandler _traceProvider;
        private bool _made;

        internal ICdfCaptureTraceRecordHandler MadeTraceProvider
        {
            get
            {
                lock (this)
                {
                    return _traceProvider;
                }
            }
        }

        public ICdfCaptureTraceRecordHandler TraceProvider
        {
            get
            {
                lock (this)
                {
                    if (!_made)
                    {
                        _traceProvider = CsvProvider.FromAppSettings();
                        _made = true;
                    }
                    return _traceProvider;
                }
            }
            set
            {
                lock (this)
                {
                    _traceProvider = value;
                    _made = true;
                }
            }
        }
    }

    /// <summary>
    /// The service's own trace module.
    /// </summary>
    public static class Tracing
    {
        public static TraceModule Log { get; } = new TraceModule("CdfCaptureService");
    }
}
