/*
 * Hosts one capture session and hands it start, stop and custom commands, as a Windows service or
 * from a console. OnStart creates the session; OnCustomCommand and OnStop then reach it only under
 * one lock, so commands and the stop never overlap on it. ServiceCommand records what is running,
 * and the session can read it because it gets this service as its ICdfCaptureService. In console
 * mode a background thread turns input lines into the same custom commands, while the main thread
 * waits on a reset event that StopCommand, "exit" or end of input sets.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;

namespace Obrotro.Xaxd.CdfCapture.Service
{
    /// <summary>
    /// The Windows service: runs a CsvSession or an EtlSession, as the app setting
    /// CdfCaptureService.CaptureSession says, and its custom commands.
    /// </summary>
    public class CdfCaptureService : ServiceBase, ICdfCaptureService
    {
        /// <summary>
        /// Custom command codes must lie from 128 to 255, the range the service control manager
        /// passes to OnCustomCommand.
        /// </summary>
        public const int FlushCommand = 128;
        public const int RotateCommand = 129;
        public const int ApplyConfigCommand = 130;
        public const int StopCaptureCommand = 131;

        /// <summary>
        /// Serializes OnCustomCommand and OnStop, so a session never runs two commands at once and
        /// is not disposed in the middle of one.
        /// </summary>
        private readonly object _commandLock = new object();
        /// <summary>
        /// Set only in console mode, by StopCommand or the reader thread; RunInConsole blocks on
        /// it.
        /// </summary>
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);
        private bool _console;

        public CdfCaptureService()
        {
            ServiceName = "CdfCaptureService";
            CanStop = true;
            CanShutdown = true;
            // A missing or unknown setting gives SiteIds.None; case is ignored, so "ddc" gives
            // DDC, and a numeric string such as "7" parses too, even with no member of that value.
            if (!Enum.TryParse(ConfigurationManager.AppSettings["CdfCaptureService.SiteId"], true, out SiteIds siteId))
            {
                siteId = SiteIds.None;
            }
            SiteId = siteId;
        }

        public SiteIds SiteId { get; }

        public ServiceCommands ServiceCommand { get; private set; }

        public ICaptureSession CaptureSession { get; private set; }

        protected override void OnStart(string[] args)
        {
            var sessionKind = ConfigurationManager.AppSettings["CdfCaptureService.CaptureSession"];
            // Only "Etl", in any case, picks EtlSession; a missing or any other value gives
            // CsvSession.
            CaptureSession = "Etl".Equals(sessionKind, StringComparison.OrdinalIgnoreCase)
                ? new EtlSession(this, Tracing.Log)
                : new CsvSession(this, Tracing.Log);
            CaptureSession.OnStart(() => Tracing.Log.TraceInformation("CdfCaptureService.OnStart - SiteId = {0}, CaptureSession = {1}", SiteId, CaptureSession.GetType().Name));
        }

        protected override void OnCustomCommand(int command)
        {
            lock (_commandLock)
            {
                // Read once so every check and call in the switch uses the same session; it is
                // null before OnStart and after OnStop, and then every case falls through to
                // default.
                var session = CaptureSession;
                switch (command)
                {
                    case FlushCommand when session is { CanFlush: true }:
                        ServiceCommand = ServiceCommands.Flush;
                        session.Flush();
                        ServiceCommand = ServiceCommands.None;
                        break;
                    case RotateCommand when session is { CanRotate: true }:
                        ServiceCommand = ServiceCommands.Rotate;
                        session.Rotate();
                        // Left as RotateCompleted rather than None, so readers of ServiceCommand
                        // can see that the rotation finished.
                        ServiceCommand = ServiceCommands.RotateCompleted;
                        break;
                    case ApplyConfigCommand when session is { CanApplyConfig: true }:
                        ServiceCommand = ServiceCommands.ApplyConfig;
                        session.ApplyConfig(true);
                        ServiceCommand = ServiceCommands.None;
                        break;
                    case StopCaptureCommand when session is { CanStop: true }:
                        ServiceCommand = ServiceCommands.Stop;
                        // The service itself is not stopped here, and ServiceCommand stays Stop
                        // afterwards.
                        session.Stop();
                        break;
                    default:
                        Tracing.Log.TraceWarning("CdfCaptureService.OnCustomCommand - Command {0} not run", command);
                        break;
                }
            }
        }

        protected override void OnStop()
        {
            lock (_commandLock)
            {
                ServiceCommand = ServiceCommands.Stop;
                var session = CaptureSession;
                if (session != null)
                {
                    // OnStop runs before Dispose, and clearing the property makes later commands
                    // find no session and a second OnStop, as from OnShutdown after a stop, do
                    // nothing.
                    session.OnStop();
                    session.Dispose();
                    CaptureSession = null;
                }
            }
        }

        protected override void OnShutdown() => OnStop();

        /// <summary>
        /// Stops the service; a session calls this when it can't go on.
        /// </summary>
        public void StopCommand()
        {
            if (_console)
            {
                _stopRequested.Set();
            }
            else
            {
                // Stop is queued to the thread pool, so StopCommand returns without waiting for
                // OnStop and the session's Dispose.
                Task.Run(() => Stop());
            }
        }

        /// <summary>
        /// Runs the service in the console: one command a line from standard input (flush,
        /// rotate, applyconfig, stop); "exit" or the end of input stops the service, as does
        /// StopCommand. Each command is answered on standard output when it has run.
        /// </summary>
        public void RunInConsole()
        {
            _console = true;
            // The session exists before the reader thread starts, so the first command already
            // finds it.
            OnStart(new string[0]);
            Console.WriteLine("started");
            // A background thread, so a reader still blocked in Console.ReadLine does not keep the
            // process alive once the main thread returns.
            var commandReader = new Thread(ReadCommands) { IsBackground = true, Name = "ConsoleCommands" };
            commandReader.Start();
            _stopRequested.WaitOne();
            OnStop();
            Console.WriteLine("stopped");
        }

        private void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Trimmed and lower-cased, so " Flush " runs flush; the unknown-command message
                // echoes the raw line.
                var command = line.Trim().ToLowerInvariant();
                if (command == "exit")
                {
                    break;
                }
                switch (command)
                {
                    case "flush":
                        OnCustomCommand(FlushCommand);
                        break;
                    case "rotate":
                        OnCustomCommand(RotateCommand);
                        break;
                    case "applyconfig":
                        OnCustomCommand(ApplyConfigCommand);
                        break;
                    case "stop":
                        OnCustomCommand(StopCaptureCommand);
                        break;
                    default:
                        Console.WriteLine("unknown command: " + line);
                        // continue skips the "done" reply for unknown input.
                        continue;
                }
                // Written even when the session could not take the command, since OnCustomCommand
                // then only logs a warning.
                Console.WriteLine(command + " done");
            }
            // Reached on "exit" or end of input; setting the event again after StopCommand did is
            // harmless.
            _stopRequested.Set();
        }
    }
}
