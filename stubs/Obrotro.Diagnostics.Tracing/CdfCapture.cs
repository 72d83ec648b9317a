// Stand-in for the vendor's tracing library (Obrotro.Diagnostics.Tracing): CDF capture sessions
// that record enabled trace modules into .etl files, over the ETW stand-in's TraceEventSession.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Win32;

namespace Obrotro.Diagnostics.Tracing
{
    public enum CdfCaptureFileMode
    {
        Sequential,
        NewFile,
    }

    public sealed class CdfCaptureOptions
    {
        public string LogFileName { get; set; }
        public CdfCaptureFileMode FileMode { get; set; }

        /// <summary>
        /// In MB; with NewFile each file is closed at this size and the next one started.
        /// </summary>
        public int MaximumFileSize { get; set; }

        /// <summary>
        /// In seconds.
        /// </summary>
        public int FlushTimer { get; set; }
    }

    public sealed class CdfCapture : IDisposable
    {
        /// <summary>
        /// Where trace modules are registered: one string value a module, name = GUID.
        /// </summary>
        public const string TraceModulesKey = @"SOFTWARE\Obrotro\Tracing\Modules";

        private readonly string _sessionName;
        private TraceEventSession _session;

        private CdfCapture(string sessionName, TraceEventSession session)
        {
            _sessionName = sessionName;
            _session = session;
        }

        /// <summary>
        /// Starts recording into options.LogFileName; with NewFile into "stem-1.etl", "stem-2.etl", ...
        /// </summary>
        public static CdfCapture Start(string sessionName, CdfCaptureOptions options)
        {
            var fileName = options.LogFileName;
            if (options.FileMode == CdfCaptureFileMode.NewFile)
            {
                fileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "-%d" + Path.GetExtension(fileName));
            }
            var session = new TraceEventSession(sessionName, fileName, TraceEventSessionOptions.Create)
            {
                StopOnDispose = true,
                MaximumFileMB = options.MaximumFileSize,
            };
            session.SetFlushTimer(options.FlushTimer);
            return new CdfCapture(sessionName, session);
        }

        /// <summary>
        /// The running session of that name, of this process or left behind by another one, or
        /// null when there is none.
        /// </summary>
        public static CdfCapture TryGetSession(string sessionName)
        {
            var session = TraceEventSession.GetActiveSession(sessionName);
            if (session == null && !File.Exists(EtwBus.SessionFile(sessionName)))
            {
                return null;
            }
            return new CdfCapture(sessionName, session);
        }

        public void EnableModule(int cdfClass, int level, Guid moduleGuid, bool flushFirst)
        {
            if (flushFirst)
            {
                Flush();
            }
            _session.EnableProvider(moduleGuid, (TraceEventLevel)level, (ulong)(uint)cdfClass);
        }

        public void DisableModule(Guid moduleGuid, bool flushFirst)
        {
            if (flushFirst)
            {
                Flush();
            }
            _session.DisableProvider(moduleGuid);
        }

        public void Flush() => _session?.Flush();

        /// <summary>
        /// Ends the session: what is buffered is written, and its listing is removed.
        /// </summary>
        public void Stop()
        {
            var session = _session;
            _session = null;
            if (session != null)
            {
                session.Dispose();
            }
            else
            {
                File.Delete(EtwBus.SessionFile(_sessionName));
                EtwBus.Refresh();
            }
        }

        public void Dispose()
        {
            if (_session != null)
            {
                Stop();
            }
        }

        public static void SetFlushInterval(string sessionName, int seconds) => GetSession(sessionName).SetFlushTimer(seconds);

        public static void Flush(string sessionName) => GetSession(sessionName).Flush();

        /// <summary>
        /// Module name → GUID string of every module registered under TraceModulesKey.
        /// </summary>
        public static IDictionary<string, string> GetAllTraceModulesFromRegistry()
        {
            var modules = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var key = Registry.LocalMachine.OpenSubKey(TraceModulesKey))
            {
                if (key != null)
                {
                    foreach (var name in key.GetValueNames())
                    {
                        modules[name] = key.GetValue(name) as string;
                    }
                }
            }
            return modules;
        }

        private static TraceEventSession GetSession(string sessionName) =>
            TraceEventSession.GetActiveSession(sessionName) ?? throw new InvalidOperationException("No capture session named " + sessionName);
    }
}
