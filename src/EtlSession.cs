/*
 * Runs a named trace capture session that writes numbered .etl files, zips files the capture has
 * finished with, and tells a logger client about them. OnStart stops any leftover session of the
 * same name, asks the logger client for authorization, starts capture, enables providers, and
 * sweeps existing files before watching the folder for new ones. A null authorization answer stops
 * the service, and "LOCAL" means the service runs without upload notification. Every sweep runs
 * under one lock, zips all files but the newest, and stops the service when the token or the
 * upload notification fails. OnStop marks the session as disposing, disposes the capture, runs a
 * final sweep and releases the watcher, doing so only once.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Globalization;
using System.Configuration;
using System.Collections.Generic;
using Obrotro.Xaxd.CdfCapture.LoggerService.Client;
using System.Threading;
using System.Reflection;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    public sealed class EtlSession : ICaptureSession, IDisposable
    {
        private const string SessionName = "CdfCaptureService";
        /// <summary>
        /// Static, so OnStop's check and set of _disposing is serialised across every EtlSession
        /// instance.
        /// </summary>
        private static readonly object Lock = SessionName;
        private readonly TraceModule _traceModule;
        private readonly ICdfCaptureService _cdfCaptureService;
        private Obrotro.Diagnostics.Tracing.CdfCapture _cdfCapture;
        private LoggerServiceClient _loggerServiceClient;
        private FileSystemWatcher _fileSystemWatcher;
        private bool _localOnly;
        private string _fileBaseName;
        /// <summary>
        /// Providers currently enabled, keyed by name; ApplyConfig compares the next set with this
        /// one to decide which providers to disable.
        /// </summary>
        private Dictionary<string, TraceProviderInfo> _traceProviderInfosByName;
        private readonly object _fsLock = new object();
        /// <summary>
        /// Volatile because sweeps read it on watcher threads; once it is true, a failed check
        /// after a sweep no longer stops the service.
        /// </summary>
        private volatile bool _disposing;

        void ICaptureSession.CountErrors(ICdfTraceRecord cdfTraceRecord)
        {
            return;
        }

        public bool CanFlush => _cdfCaptureService != null;
        public bool CanRotate => _cdfCaptureService != null;
        public bool CanApplyConfig => false;
        public bool CanStop => true;

        public EtlSession(ICdfCaptureService cdfCaptureService, TraceModule traceModule)
        {
            _cdfCaptureService = cdfCaptureService;
            _traceModule = traceModule;
        }

        public void OnStart(Action action)
        {
            // Falls back to C:\Logs\CDF\CdfCapture when EtlSession.BaseFilename is unset, and
            // ChangeExtension forces .etl. The folder and base name then drive the zip pattern and
            // the watcher filter.
            var etlFileName = Path.ChangeExtension(ConfigurationManager.AppSettings["EtlSession.BaseFilename"]
                                                   ?? @"C:\Logs\CDF\CdfCapture", ".etl");
            _traceModule.TraceInformation("EtlSession.OnStart - BaseFilename = \"{0}\"", etlFileName);
            var folderPath = Path.GetDirectoryName(etlFileName);

            var fileBaseName = Path.GetFileNameWithoutExtension(etlFileName);
            _fileBaseName = fileBaseName;
            // Stop the CDF Capture session if it was already running, e.g. if the service was restarted with the session running.
            using (var session = Obrotro.Diagnostics.Tracing.CdfCapture.TryGetSession(SessionName))
            {
                session?.Stop();
            }
            _loggerServiceClient = new LoggerServiceClient(folderPath, fileBaseName + "*.zip", _traceModule);
            // A null answer has already stopped the service inside IsAuthorized, so no capture and
            // no watcher are created, and later sweeps return at once.
            var configInfo = IsAuthorized();
            if (configInfo == null)
            {
                return;
            }
            // Any other non-null answer is treated as provider JSON and written as
            // TraceProviders.new.json next to the executing assembly.
            _localOnly = configInfo == "LOCAL";
            if (!_localOnly)
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TraceProviders.new.json"), configInfo);
            }

            // A setting that is missing or not an integer falls back to a size limit of 1 and a
            // flush interval of 600.
            if (!int.TryParse(ConfigurationManager.AppSettings["EtlSession.SizeLimit"], out var sizeLimit))
            {
                sizeLimit = 1;
            }
            if (!int.TryParse(ConfigurationManager.AppSettings["EtlSession.FlushInterval"], out var flushInterval))
            {
                flushInterval = 600;
            }
            _traceModule.TraceInformation("EtlSession.OnStart - SizeLimit = {0}", sizeLimit);
            _traceModule.TraceInformation("EtlSession.OnStart - FlushInterval = {0}", flushInterval);


            _cdfCapture = Obrotro.Diagnostics.Tracing.CdfCapture.Start(SessionName, new CdfCaptureOptions
            {
                LogFileName = etlFileName,
                FileMode = CdfCaptureFileMode.NewFile,
                MaximumFileSize = sizeLimit,
                FlushTimer = flushInterval
            });
            // The current set is stored first, so the ApplyConfig call below finds every provider
            // in both sets, disables none and enables all of them.
            _traceProviderInfosByName = new TraceProvidersInfo(_traceModule).TraceProviderInfosByName;
            ApplyConfig(false);
            _fileSystemWatcher = new FileSystemWatcher(folderPath, fileBaseName + "-*.etl");
            // This sweep runs before the Created handler is attached, so files left from an
            // earlier run are zipped; a file created between the two steps is picked up by any
            // later sweep.
            OnNewEtlFile(null); // Process already rotated files
            _fileSystemWatcher.Created += FileSystemWatcher_Created;
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        private void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            OnNewEtlFile(null);
        }

        /// <summary>
        /// Reads the number after the last dash. For "CdfCapture-12.etl" it reads
        /// Substring(11, 17 - 4 - 11 = 2) = "12", giving 12. A name with no dash, or with no
        /// number, gives 0.
        /// </summary>
        private static int EtlFileSequenceNumber(string etlFile)
        {
            etlFile = Path.GetFileName(etlFile);
            var dash = etlFile.LastIndexOf('-');
            if (dash >= 0)
            {
                // The 4 removed from the length is the ".etl" extension that the watcher filter
                // guarantees.
                if (!int.TryParse(etlFile.Substring(dash + 1, etlFile.Length - 4 - dash - 1), out var sequenceNumber))
                {
                    return 0;
                }
                return sequenceNumber;
            }
            return 0;
        }

        /// <summary>
        /// Runs under _fsLock, so start-up, watcher events and the stop-time sweep never zip at the
        /// same time. Each call lists the folder again, and the argument is not read.
        /// </summary>
        private void OnNewEtlFile(string newEtlFileName)
        {
            lock (_fsLock)
            {
                var fsWatcher = _fileSystemWatcher;
                if (fsWatcher == null)
                {
                    return;
                }
                var etlFileNames = Directory.GetFiles(fsWatcher.Path, fsWatcher.Filter);
                // Sorting by number puts the newest file last. Example: CdfCapture-2.etl and
                // CdfCapture-10.etl sort as 2 then 10, where a string sort would reverse them;
                // names without a readable number sort first as 0.
                etlFileNames = etlFileNames.OrderBy(EtlFileSequenceNumber).ToArray();
                // Zip all new .etl files except for the last one (this is being written to currently)
                for (int index = 0, count = etlFileNames.Length - 1; index < count; index++)
                {
                    // count is Length - 1, so with files 1, 2 and 3 only 1 and 2 are zipped, and
                    // with zero or one file nothing is.
                    var etlFileName = etlFileNames[index];
                    try
                    {
                        using (var stream = new FileStream(etlFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 128, FileOptions.None))
                        {
                            stream.Position = 120;
                            // A file under 512 KiB is skipped, and so is one of exactly 512 KiB
                            // whose four bytes at offset 120 match those listed. Skipped files
                            // stay on disk and are checked again on every sweep.
                            if (stream.Length < 512 * 1024L || (stream.Length <= 512 * 1024L && stream.ReadByte() == 0x46 && stream.ReadByte() == 0x74 && stream.ReadByte() == 0x12 && stream.ReadByte() == 0xA0))
                            {
                                try
                                {
                                    stream.Close();
                                }
                                catch (Exception ex)
                                {
                                    _traceModule.TraceError("EtlSession.OnNewEtlFile - Error: {0}", ex);
                                }
                                _traceModule.TraceVerbose("EtlSession.OnNewEtlFile - Skip empty file '{0}'", etlFileName);
                                continue;
                            }
                        }
                        using (_traceModule.TraceEntryExit("EtlSession.OnNewEtlFile - EtlFileName='{0}'", etlFileName))
                        {
                            var etlFile = new FileInfo(etlFileName);
                            // The zip is named after the file's last write time to the second, and
                            // gains milliseconds if that name is taken. If that name exists too,
                            // ZipFile.Open in Create mode throws and the .etl file is left for a
                            // later sweep.
                            var zipFileBaseName = _fileBaseName + "." + etlFile.LastWriteTime.ToString("yyyy-MM-dd.HH.mm.ss", CultureInfo.InvariantCulture);
                            var zipFileName = Path.Combine(Path.GetDirectoryName(etlFileName), zipFileBaseName + ".zip");
                            if (File.Exists(zipFileName))
                            {
                                zipFileBaseName = _fileBaseName + "." + etlFile.LastWriteTime.ToString("yyyy-MM-dd.HH.mm.ss.fff", CultureInfo.InvariantCulture);
                                zipFileName = Path.Combine(Path.GetDirectoryName(etlFileName), zipFileBaseName + ".zip");
                            }
                            var etlEntryName = zipFileBaseName + ".etl";
                            var zipped = false;
                            using (var zip = ZipFile.Open(zipFileName, ZipArchiveMode.Create))
                            {
                                // Up to 10 attempts one second apart, all while _fsLock is held.
                                // Only the IOException with this HResult is retried; any other
                                // error goes to the outer catch.
                                for( var retry = 1; retry <= 10; retry++ )
                                {
                                    try
                                    {
                                        zip.CreateEntryFromFile(etlFileName, etlEntryName, CompressionLevel.Optimal);
                                        zipped = true;
                                        break;
                                    }
                                    catch (IOException iex) when (iex.HResult == unchecked((int)0x80070020))
                                    {
                                        _traceModule.TraceVerbose("EtlSession.OnNewEtlFile - Zip retry {0} for file '{1}'", retry, etlFileName);
                                        Thread.Sleep(1000);
                                    }
                                }
                            }
                            // Still locked after ten tries: the empty zip goes, and the .etl file is
                            // kept for a later sweep.
                            if (!zipped)
                            {
                                File.Delete(zipFileName);
                                throw new IOException("The file '" + etlFileName + "' is still in use.");
                            }
                            // The .etl file is deleted only after the entry has been written and
                            // the archive closed.
                            File.Delete(etlFileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // A failure on one file is logged, and the loop moves on to the next
                            // file.
                            _traceModule.TraceError("EtlSession.OnNewEtlFile - Error: {0}", ex);
                        }
                        catch
                        {
                            // Ignore any exceptions in a tracer
                        }
                    }
                }
                try
                {
                    // In local-only mode the service stops when no token can be read; otherwise it
                    // stops when the notification returns false. Neither stop happens during
                    // OnStop's final sweep, because _disposing is already true then.
                    if ((_localOnly ? string.IsNullOrEmpty(LoggerServiceClient.ReadToken()) : !_loggerServiceClient.NotifyNewFileForUpload()) && !_disposing)
                    {
                        // If not authorized, stop xdcdfcaptureservice
                        _cdfCaptureService.StopCommand();
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("EtlSession.OnNewEtlFile - Error: {0}", ex);
                    }
                    catch
                    {
                        // Ignore any exceptions in a tracer
                    }
                }
            }
        }

        private string IsAuthorized()
        {
            var configInfo = _loggerServiceClient.IsAuthorized();
            if (configInfo == null)
            {
                _traceModule.TraceInformation("EtlSession.IsAuthorized - Stopping service because there is no token");
                _cdfCaptureService.StopCommand();
                return null;
            }
            return configInfo;
        }

        public void Flush()
        {
            _cdfCapture.Flush();
        }

        public void Rotate()
        {
            _cdfCapture.Flush();
        }

        /// <summary>
        /// Disables only providers missing from the new set and enables every provider in it.
        /// Example: with old A, B and new B, C, A is disabled and B and C are enabled.
        /// </summary>
        public void ApplyConfig(bool force)
        {
            var traceProviderInfosByName = new TraceProvidersInfo(_traceModule).TraceProviderInfosByName;
            foreach (var oldProviderInfo in _traceProviderInfosByName)
            {
                if (traceProviderInfosByName.ContainsKey(oldProviderInfo.Key))
                {
                    // CDF Capture will overwrite module's old level and log level
                    continue;
                }
                _cdfCapture.DisableModule(oldProviderInfo.Value.Guid, false);
            }
            foreach (var newProviderInfo in traceProviderInfosByName.Values)
            {
                _cdfCapture.EnableModule((int)newProviderInfo.Class, newProviderInfo.Level, newProviderInfo.Guid, false);
            }
            // Stored only after every call succeeds; if one throws, the old set stays for the next
            // comparison.
            _traceProviderInfosByName = traceProviderInfosByName;
        }

        public void Stop()
        {
            // Do nothing
        }

        /// <summary>
        /// Double-checked so that concurrent OnStop and Dispose calls shut down once. The capture
        /// is disposed before the final sweep, which runs with _disposing already set.
        /// </summary>
        public void OnStop()
        {
            if (!_disposing)
            {
                lock (Lock)
                {
                    if (!_disposing)
                    {
                        _disposing = true;
                        DisposeCdfCapture();
                        DisposeFileSystemWatcher();
                    }
                }
            }
        }

        /// <summary>
        /// Failures from OnStop are logged and swallowed, and so are failures while logging them.
        /// </summary>
        public void Dispose()
        {
            try
            {
                OnStop();
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError("EtlSession.Dispose - Error: {0}", e);
                }
                catch
                {
                    // Do nothing
                }
            }
        }

        private void DisposeCdfCapture()
        {
            Interlocked.Exchange(ref _cdfCapture, null)?.Dispose();
        }

        /// <summary>
        /// The final sweep runs while the field is still set, because OnNewEtlFile returns at once
        /// when it is null; the swap then hands the watcher to exactly one caller to unhook and
        /// dispose.
        /// </summary>
        private void DisposeFileSystemWatcher()
        {
            if (_fileSystemWatcher != null)
            {
                OnNewEtlFile(null); // Process already rotated files
                var fsWatcher = Interlocked.Exchange(ref _fileSystemWatcher, null);
                if (fsWatcher != null)
                {
                    fsWatcher.EnableRaisingEvents = false;
                    fsWatcher.Created -= FileSystemWatcher_Created;
                    fsWatcher.Dispose();
                }
            }
        }
    }
}
