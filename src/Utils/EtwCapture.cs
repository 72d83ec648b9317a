/*
 * Runs one ETW capture session on a background thread and forwards its records to an
 * IEtwTraceEventHandler. Start builds the instance and launches the thread. The thread creates or
 * attaches a session named after the process and applies buffer and flush settings from app
 * settings. It then wires a CDF parser, an optional Docker parser and a dynamic parser to a
 * real-time source, enables each provider in the supplied map, and blocks in Process. Dispose
 * calls Stop, which clears the thread field, disposes the session to end Process, and joins the
 * thread.
 */
using System;
using Obrotro.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using System.Threading;
using System.Configuration;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using System.Collections.Generic;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEventParsers;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEvents;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils
{
    /// <summary>
    ///     Captures ETW records in a background thread using Microsoft.Diagnostics.Tracing, and passes
    ///     them to a handler as C# <see cref="TraceEvent" /> instances.
    /// </summary>
    internal class EtwCapture : IDisposable
    {
        // Specified in Start().
        private IEtwTraceEventHandler _traceEventHandler;

        // Gets created and discarded as required (during Start and Stop).
        private Thread _captureThread;

        // Immutable once passed to Start().
        private readonly Dictionary<string, TraceProviderInfo> _traceProviderInfosByName;

        // Gets created and discarded as required (during Start and Stop).
        private TraceEventSession _traceEventSession;

        private readonly TraceModule _traceModule;
        /// <summary>
        /// Controls only whether the Docker parser is attached. The Docker provider itself is
        /// enabled only if its entry is in the provider map.
        /// </summary>
        private readonly bool _dockerEtwEnabled;

        /// <summary>
        /// The handler is read on each event, so a value set here applies to records that arrive
        /// afterwards.
        /// </summary>
        public IEtwTraceEventHandler TraceEventHandler { get => _traceEventHandler; set => _traceEventHandler = value; }

        public bool HasModuleName(string moduleName)
        {
            // Case sensitivity follows whatever comparer the caller built the map with.
            return _traceProviderInfosByName.ContainsKey(moduleName);
        }

        /// <summary>
        /// Returns once the thread has started, before the session exists, so errors on the thread
        /// are only logged and never reach the caller. If starting fails, the half-built instance
        /// is disposed, any dispose error is swallowed, and the original exception is rethrown.
        /// </summary>
        public static EtwCapture Start(IEtwTraceEventHandler traceEventHandler, TraceModule traceModule, Dictionary<string, TraceProviderInfo> traceProviderInfosByName, bool dockerEtwEnabled)
        {
            if (traceEventHandler == null)
            {
                throw new ArgumentNullException(nameof(traceEventHandler));
            }
            var etwCapture = new EtwCapture(traceEventHandler, traceModule, traceProviderInfosByName, dockerEtwEnabled);
            try
            {
                etwCapture.InternalStart();
                return etwCapture;
            }
            catch
            {
                try
                {
                    etwCapture.Dispose();
                }
                catch
                {
                }
                throw;
            }
        }

        private EtwCapture(IEtwTraceEventHandler traceEventHandler, TraceModule traceModule, Dictionary<string, TraceProviderInfo> traceProviderInfosByName, bool dockerEtwEnabled)
        {
            _dockerEtwEnabled = dockerEtwEnabled;
            _traceEventHandler = traceEventHandler;
            _traceProviderInfosByName = traceProviderInfosByName;
            _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
        }

        private void InternalStart()
        {
            // Marked as background so the thread does not keep the process alive if Stop is never
            // called.
            _captureThread = new Thread(CaptureThread)
            {
                IsBackground = true,
                Name = "EtwCaptureThread",
            };
            _captureThread.Start();
        }

        private void CaptureThread()
        {
            try
            {
                var sessionName = GetDefaultSessionName();
                // Create together with Attach starts a new session or joins an existing one of the
                // same name. StopOnDispose makes disposing the session stop it, which is what ends
                // the Process call below.
                _traceEventSession = new TraceEventSession(sessionName, null, TraceEventSessionOptions.Create | TraceEventSessionOptions.Attach)
                {
                    StopOnDispose = true,
                };
                // A Stop that came before the session was set found none to dispose, and has
                // already cleared the thread: the session is disposed here instead of processed.
                if (Interlocked.CompareExchange(ref _captureThread, null, null) == null)
                {
                    // CompareExchange with null for both values only reads _captureThread
                    // atomically. Exchange ensures that only one of this thread and Stop disposes
                    // the session.
                    Interlocked.Exchange(ref _traceEventSession, null)?.Dispose();
                    return;
                }

                // A missing, non-numeric or below-1 value keeps the session's current size; for
                // example, "0" or "abc" leaves BufferQuantumKB unchanged. The property is assigned
                // only when the value differs.
                if (!int.TryParse(ConfigurationManager.AppSettings["CsvSession.BufferQuantumKB"], out int bufferQuantumKb) || (bufferQuantumKb < 1))
                {
                    bufferQuantumKb = _traceEventSession.BufferQuantumKB;
                }
                _traceModule.TraceInformation("EtwCapture.CaptureThread - BufferQuantumKB = {0}", bufferQuantumKb);
                if (bufferQuantumKb != _traceEventSession.BufferQuantumKB)
                {
                    _traceEventSession.BufferQuantumKB = bufferQuantumKb;
                }
                // BufferSizeMB follows the same rule.
                if (!int.TryParse(ConfigurationManager.AppSettings["CsvSession.BufferSizeMB"], out int bufferSizeMb) || (bufferSizeMb < 1))
                {
                    bufferSizeMb = _traceEventSession.BufferSizeMB;
                }
                _traceModule.TraceInformation("EtwCapture.CaptureThread - BufferSizeMB = {0}", bufferSizeMb);
                if (bufferSizeMb != _traceEventSession.BufferSizeMB)
                {
                    _traceEventSession.BufferSizeMB = bufferSizeMb;
                }

                CdfNetTraceEventParser cdfNetParser = null;
                DockerEtwEventParser dockerParser = null;
                DynamicTraceEventParser dynamicParser = null;

                try
                {
                    // This real-time source reads the session by name and is disposed when Process
                    // returns or throws.
                    using (var capture = new ETWTraceEventSource(sessionName, TraceEventSourceType.Session))
                    {
                        // This parser deals with CDFMessage6+ traces.
                        cdfNetParser = new CdfNetTraceEventParser(capture, _traceModule);
                        cdfNetParser.CdfRecord += HandleCdfNetTraceEvent;

                        if (_dockerEtwEnabled)
                        {
                            // this parser decode trace events from docker etw provider
                            dockerParser = new DockerEtwEventParser(capture, _traceModule);
                            dockerParser.CdfRecord += HandleDockerTraceEvent;
                        }

                        dynamicParser = new DynamicTraceEventParser(capture);
                        dynamicParser.All += HandleDynamicTraceEvent;

                        foreach (var pInfo in _traceProviderInfosByName.Values)
                        {
                            try
                            {
                                // Level becomes the ETW level and Class becomes the keyword mask.
                                // The class goes through uint, so only the low 32 bits can be set:
                                // ~0 gives 0x00000000FFFFFFFF.
                                _traceEventSession.EnableProvider(pInfo.Guid, (TraceEventLevel)pInfo.Level, (ulong)(uint)pInfo.Class, null);
                            }
                            catch(Exception e)
                            {
                                // A failing provider is logged, and the loop continues with the
                                // rest.
                                _traceModule.TraceError("Enable provider failed with invalid provider GUID: {0} - Error: {1}", pInfo, e);
                            }
                        }
                        // FlushInterval default: 60 * 60 (1hr)
                        if (!int.TryParse(ConfigurationManager.AppSettings["CsvSession.FlushInterval"], out int flushInterval))
                        {
                            flushInterval = 60 * 60; // default 1hr
                        }
                        _traceModule.TraceInformation("EtwCapture.CaptureThread - FlushInterval = {0}", flushInterval);
                        try
                        {
                            // Unlike the buffer settings, any integer is passed through, including
                            // zero or negatives. A failure here is logged and capture still goes
                            // ahead.
                            Obrotro.Diagnostics.Tracing.CdfCapture.SetFlushInterval(sessionName, flushInterval);
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", e);
                            }
                            catch
                            {
                            }
                        }
                        capture.Process(); // blocking function
                    }
                }
                finally
                {
                    // Handlers are detached however Process ended. Each removal is guarded on its
                    // own, so one failure does not skip the others.
                    if (cdfNetParser != null)
                    {
                        try
                        {
                            cdfNetParser.CdfRecord -= HandleCdfNetTraceEvent;
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", e);
                            }
                            catch { }
                        }
                    }
                    if (dockerParser != null)
                    {
                        try
                        {
                            dockerParser.CdfRecord -= HandleDockerTraceEvent;
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", e);
                            }
                            catch { }
                        }
                    }
                    if (dynamicParser != null)
                    {
                        try
                        {
                            dynamicParser.All -= HandleDynamicTraceEvent;
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", e);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a session that cannot be created, ends the thread after
                // logging. The logging call is guarded too, so nothing escapes the thread.
                try
                {
                    _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", e);
                }
                catch { }
            }
        }

        private void HandleCdfNetTraceEvent(CdfNetTraceEvent data)
        {
            try
            {
                // A null handler or an exception from the handler is caught and logged, so one bad
                // record does not stop Process.
                _traceEventHandler.OnHandleTraceEvent(data);
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError("EtwCapture.HandleCdfNetTraceEvent - Error: {0}", e);
                }
                catch { }
            }
        }

        private void HandleDockerTraceEvent(DockerTraceEvent data)
        {
            try
            {
                _traceEventHandler.OnHandleTraceEvent(data);
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError("EtwCapture.HandleDockerEtw - Error: {0}", e);
                }
                catch { }
            }
        }

        private void HandleDynamicTraceEvent(TraceEvent data)
        {
            try
            {
                // Drops records with ID 65534 and records from the MSNT_SystemTrace provider;
                // every other record goes to the handler.
                if (((int)data.ID != 65534) && (data.ProviderName != "MSNT_SystemTrace"))
                {
                    _traceEventHandler.OnHandleTraceEvent(data);
                }
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError("EtwCapture.HandleDynamicTraceEvent - Error: {0}", e);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the process's friendly name without its extension, matching case-insensitively.
        /// "Foo.vshost.exe" loses 11 characters to become "Foo", "Foo.exe" loses 4 to become "Foo",
        /// and other names are kept as they are.
        /// </summary>
        private static string GetDefaultSessionName()
        {
            var name = AppDomain.CurrentDomain.FriendlyName;
            if (name.EndsWith(".vshost.exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 11);
            }
            else if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            return name;
        }

        public void Flush()
        {
            // Needs a live session: _traceEventSession is null before the thread sets it and after
            // Stop, and this line then throws.
            _traceEventSession.Flush();
            Obrotro.Diagnostics.Tracing.CdfCapture.Flush(_traceEventSession.SessionName);
        }

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        ~EtwCapture()
        {
            // Does nothing, because Dispose(false) skips Stop; only an explicit Dispose stops
            // capture.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // you need to dispose managed state here
                Stop();
            }
        }

        /// <summary>
        /// The session is disposed before the join: disposing it (StopOnDispose) ends Process(),
        /// which lets the thread exit. Reversing the order could make Join wait forever. The
        /// thread is cleared first, so a thread that has not yet set its session disposes it.
        /// </summary>
        private void Stop()
        {
            try
            {
                // Swapping in null makes a repeated Stop do nothing. It also signals a thread that
                // has not yet set its session to dispose that session itself.
                var captureThread = Interlocked.Exchange(ref _captureThread, null);
                if (_traceEventSession != null)
                {
                    // Exchange ensures the session is disposed once, whether here or on the
                    // capture thread.
                    Interlocked.Exchange(ref _traceEventSession, null)?.Dispose();
                }
                // Join has no timeout, so it waits for as long as the thread runs.
                captureThread?.Join();
            }
            catch (Exception e)
            {
                _traceModule.TraceError("EtwCapture.Stop - Error: {0}", e);
            }
        }
    }
}
