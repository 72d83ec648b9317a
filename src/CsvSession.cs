/*
 * Runs one trace capture session: ETW events flow through a handler into a CSV trace provider, and
 * the files the provider rolls over are archived on disk and can then be uploaded as blobs. When
 * the provider raises ArchiveFile, the current file is either renamed with its error count, or
 * renamed to .archiving and zipped by a background archiver thread. Each finished zip wakes a
 * second background thread that pushes zips to Azure Blob Storage and renames them to .U.zip.
 * OnStart must run first, because Flush, Rotate and ApplyConfig dereference the capture, handler
 * and provider it creates. Stop, OnStop and Dispose tear these down under one lock, and each
 * worker thread treats its own thread field becoming null as the signal to stop.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Azure;
using Azure.Storage.Blobs;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Win32;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// Implements ICaptureSession. All four Can* properties only test whether an ETW capture
    /// exists, so they turn false again once ApplyConfig fails to rebuild the capture or a stop
    /// disposes it.
    /// </summary>
    public sealed class CsvSession : ICaptureSession
    {
        #region Fields

        private readonly TraceModule _traceModule;
        private readonly ICdfCaptureService _cdfCaptureService;
        /// <summary>
        /// Taken from the global Tracing.Log.Csv.TraceProvider in OnStart and cleared in
        /// DisposeCsvProvider. Most members dereference it with the null-forgiving operator, so
        /// they assume OnStart has run and the provider has not yet been disposed.
        /// </summary>
        private CsvProvider? _csvProvider;

        // Constants
        private const long DefaultZipArchiveFileAverageSize = 13000000;

        /// <summary>
        /// Public and constant; nothing in this class reads it.
        /// </summary>
        public const bool DefaultUseCcAgentLogger = true;
        /// <summary>
        /// Only gates counting in CountErrors. An error count that TryParseErrorCount recovers from
        /// the current file name is still kept and still used in archive names when this flag is
        /// false.
        /// </summary>
        private bool _decorateFilenamesWithErrorCount;
        /// <summary>
        /// Read from configuration in OnStart and consulted only when SiteId is None. For other
        /// sites, the presence of a storage token decides instead.
        /// </summary>
        private bool _uploadToStorageAccount;
        /// <summary>
        /// Serializes Stop, OnStop and Dispose against each other. Flush, Rotate and ApplyConfig do
        /// not take it.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Null until ConfigEtwCapture succeeds, replaced by each ApplyConfig rebuild, and swapped
        /// to null through Interlocked.Exchange when disposed.
        /// </summary>
        private EtwCapture? _etwCapture;
        /// <summary>
        /// Revision of the registry configuration that the current capture was built from.
        /// ApplyConfig compares it with the registry and skips the rebuild when they match, unless
        /// the call is forced.
        /// </summary>
        private long _splunkConfigRevision;
        /// <summary>
        /// Shared by the capture and by this class. The upload thread reads ControlPlaneIdValue and
        /// TenantIdValue from it to build blob addresses, and Flush, Rotate and StopCapture call
        /// its FlushSplunk and FlushSortingHandler.
        /// </summary>
        private EtwTraceEventhandler? _etwTraceEventHandler;
        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE where UpdateSplunkStatus creates a volatile
        /// ConfigRefreshCount value and RemoveSplunkStatus deletes it.
        /// </summary>
        private const string CdfCaptureServiceSplunkReg = @"SOFTWARE\Obrotro\CdfCaptureService\Splunk";
        private const string ConfigRefreshCountName = "ConfigRefreshCount";
        /// <summary>
        /// NoCompression selects rename-only archiving, and any other level selects zipping.
        /// Enum.TryParse yields default(CompressionLevel), which is Optimal, when the setting is
        /// missing or invalid, so zipping is on unless NoCompression is configured explicitly.
        /// </summary>
        private CompressionLevel _compressionLevel;

        /// <summary>
        /// Created signalled by StartArchiverThread, so the first WaitOne returns at once and
        /// leftover .archiving files are zipped on start.
        /// </summary>
        private AutoResetEvent? _archiverEvent;
        /// <summary>
        /// A non-null value means the archiver should keep running. StopArchiverThread clears it
        /// before signalling the event, and the loop reads that as the stop request.
        /// </summary>
        private Thread? _archiverThread;

        /// <summary>
        /// Created signalled, so the first upload pass runs immediately. Every successful zip sets
        /// it again through SetAzureStorageUploadEvent.
        /// </summary>
        private AutoResetEvent? _azureStorageUploadEvent;
        /// <summary>
        /// Same stop protocol as the archiver: the loop runs while this is non-null, and
        /// StopAzureStorageUploadThread clears it before waking the thread.
        /// </summary>
        private Thread? _azureStorageUploadThread;

        /// <summary>
        /// Exists only when SiteId is None. Its GrafanaLokiForwarding flag is passed into each new
        /// event handler, and a change to that flag forces a full ApplyConfig.
        /// </summary>
        private DataStoreReader? _dataStoreReader;

        /// <summary>
        /// Number of error records in the current CSV file. It is written into archive names as
        /// ".(Errors=N)" and reset to 0 by both archive handlers after each rename attempt.
        /// </summary>
        private int _errorCount;

        #endregion Fields

        #region Public Constructors

        /// <summary>
        /// Throws ArgumentNullException for a null traceModule; cdfCaptureService is stored without
        /// a check.
        /// </summary>
        public CsvSession(ICdfCaptureService cdfCaptureService, TraceModule traceModule) =>
            (_cdfCaptureService, _traceModule) = (cdfCaptureService, traceModule ?? throw new ArgumentNullException(nameof(traceModule)));

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// The order matters. Stale registry status is cleared, settings are read, free space is
        /// checked (which needs the compression level), and the error count is recovered. The
        /// caller's action then runs, the archive handler is attached, and capture and uploads
        /// start. The action therefore runs before any archiving handler is subscribed and before
        /// ETW capture begins.
        /// </summary>
        public void OnStart(Action action)
        {
            try
            {
                // A failure here is only logged, so a registry problem never blocks the start.
                RemoveSplunkStatus();
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.OnStart - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }

            // Parsing ignores case, so values such as "fastest" or "NOCOMPRESSION" are accepted.
            Enum.TryParse<CompressionLevel>(
                ConfigurationManager.AppSettings["TraceProvider.Csv.CompressionLevel"],
                true,
                out _compressionLevel);
            _traceModule.TraceInformation("CsvSession.OnStart - TraceProvider.Csv.CompressionLevel = {0}", _compressionLevel);

            // The cast throws InvalidCastException if the global provider is some other type. A
            // null provider passes the cast and fails on the next dereference instead.
            _csvProvider = (CsvProvider) Tracing.Log.Csv.TraceProvider;
            _traceModule.TraceInformation(
                "CsvSession.OnStart - Csv BaseFileName = \"{0}\"",
                _csvProvider.BaseFilePathName);

            // Must follow the compression parse, because it picks the archive extension and the
            // average archive size from _compressionLevel.
            CheckAvailableFreeSpace();

            // Resumes the error count when the provider reopened a file whose name already carries
            // an ".(Errors=N)" tag.
            TryParseErrorCount();

            // bool.TryParse accepts "true" and "false" in any case; a missing or other value
            // leaves the flag false.
            if (!bool.TryParse(
                    ConfigurationManager.AppSettings["TraceProvider.Csv.DecorateFilenamesWithErrorCount"],
                    out _decorateFilenamesWithErrorCount))
            {
                _decorateFilenamesWithErrorCount = false;
            }

            _traceModule.TraceInformation(
                "CsvSession.OnStart - DecorateFilenamesWithErrorCount = {0}",
                _decorateFilenamesWithErrorCount);

            // Same parsing as above. Without this setting, no upload thread is started for SiteId
            // None.
            if (!bool.TryParse(
                    ConfigurationManager.AppSettings["CsvSession.UploadToStorageAccount"],
                    out _uploadToStorageAccount))
            {
                _uploadToStorageAccount = false;
            }

            _traceModule.TraceInformation(
                "CsvSession.OnStart - UploadToStorageAccount = {0}",
                _uploadToStorageAccount);

            // Runs after the settings are loaded but before ArchiveFile is subscribed and before
            // ETW capture starts.
            action();

            // Exactly one of the two archive handlers is attached, chosen by whether files are
            // compressed.
            if (_compressionLevel != CompressionLevel.NoCompression)
            {
                _csvProvider.ArchiveFile += ArchiveFileWithCompression;
                // Started only in compression mode; in NoCompression mode _archiverThread stays
                // null and StopArchiverThread returns at once.
                StartArchiverThread();
            }
            else
            {
                _csvProvider.ArchiveFile += ArchiveFile;
            }

            // DataStoreReader currently only runs in prod
            if (_cdfCaptureService.SiteId == SiteIds.None)
            {
                // Started before ConfigEtwCapture so that the handler built there sees the
                // reader's GrafanaLokiForwarding value.
                _dataStoreReader = DataStoreReader.Start(this, _traceModule);
                // A change in forwarding forces ApplyConfig past its revision check, which
                // rebuilds the capture and handler with the new flag.
                _dataStoreReader.GrafanaLokiForwardingChanged = ft => ApplyConfig(force: true);
            }

            // A throw here is not caught and fails OnStart, leaving _etwCapture null and every
            // Can* property false.
            ConfigEtwCapture();

            // When the session also captures this service's own module, start waits for that
            // capture to begin.
            if (_etwCapture.HasModuleName("CdfCaptureService"))
            {
                Tracing.Log.WaitForCaptureToStart();
            }

            if (_cdfCaptureService.SiteId == SiteIds.None)
            {
                // For SiteId None the config flag decides; the token itself comes later from the
                // registry on the upload thread.
                if (_uploadToStorageAccount)
                {
                    StartAzureStorageUploadThread();
                }

                try
                {
                    // Only a value that comes back as a long updates the cached revision. A
                    // missing key or value yields something else, and the cache stays 0.
                    if (Registry.GetValue(
                                @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy",
                                "SplunkConfigRevision",
                                RegistryValueKind.QWord)
                            is long splunkConfigRevision)
                    {
                        _splunkConfigRevision = splunkConfigRevision;
                        _traceModule.TraceVerbose("CsvSession.OnStart - Splunk config revision from registry is: {0}", _splunkConfigRevision);
                    }

                    // Counts one more configuration refresh in the volatile registry value, or
                    // does nothing if the handler reports it is not initialized.
                    UpdateSplunkStatus();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.OnStart - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            else
            {
                // Outside SiteId None, uploads start only when a token is configured, because the
                // upload thread reads its token from this same setting.
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["CsvSession.StorageAccountToken"]))
                {
                    StartAzureStorageUploadThread();
                }
            }
        }

        /// <summary>
        /// Builds a fresh handler and capture from the current trace-provider configuration.
        /// ApplyConfig disposes the old pair first; OnStart calls this once.
        /// </summary>
        private void ConfigEtwCapture()
        {
            using var performanceTracker = _traceModule.TraceEntryExit("CsvSession.ConfigEtwCapture");

            var traceProvidersInfo = new TraceProvidersInfo(_traceModule);
            // GrafanaLokiForwarding counts as false when no data store reader exists, which is
            // every site other than None.
            _etwTraceEventHandler = new EtwTraceEventhandler(
                _cdfCaptureService,
                _traceModule,
                _csvProvider!,
                traceProvidersInfo.CdfCaptureConfig,
                traceProvidersInfo.SplunkFiltersByName,
                traceProvidersInfo.SplunkEventFiltersByName,
                _dataStoreReader is { } && _dataStoreReader.GrafanaLokiForwarding);
            // A null DockerEtwEnabled setting is treated as false.
            _etwCapture = EtwCapture.Start(
                _etwTraceEventHandler,
                _traceModule,
                traceProvidersInfo.TraceProviderInfosByName,
                traceProvidersInfo.CdfCaptureConfig.DockerEtwEnabled ?? false);
        }

        /// <summary>
        /// Lets the provider check free disk space for its trail of archive files, sized by the
        /// average archive size.
        /// </summary>
        private void CheckAvailableFreeSpace()
        {
            long averageArchiveFileSize;
            if (_compressionLevel != CompressionLevel.NoCompression)
            {
                // In compression mode the provider's archive extension becomes .zip, and each
                // archive is assumed to take DefaultZipArchiveFileAverageSize, which is 13000000.
                _csvProvider!.ArchiveExtension = ".zip";
                averageArchiveFileSize = DefaultZipArchiveFileAverageSize;
            }
            else
            {
                // With no compression the provider is given 0 as the average archive size.
                averageArchiveFileSize = 0;
            }

            // A true result is reported as a lowered TrailCount.
            if (_csvProvider!.CheckAvailableFreeSpace(averageArchiveFileSize, 0))
            {
                _traceModule.TraceWarning("CsvSession.OnStart - Lowered _csvProvider.TrailCount to: {0}", _csvProvider.TrailCount);
            }
        }

        /// <summary>
        /// Called for each trace record. It counts only Error-class records and only when filename
        /// decoration is on; the increment is not synchronized with the archive handlers that reset
        /// the count.
        /// </summary>
        public void CountErrors(ICdfTraceRecord cdfTraceRecord)
        {
            if (_decorateFilenamesWithErrorCount)
            {
                if (cdfTraceRecord.Class == CdfClass.Error)
                {
                    _errorCount++;
                }
            }
        }

        /// <summary>
        /// Writes a snapshot of the current CSV, or a zip of it, under a !---FLUSH---! name while
        /// capture continues. ETW and Splunk buffers are flushed first and the previous snapshot is
        /// deleted. Event handling is then blocked while the provider closes and reopens, and
        /// afterward the call waits until the snapshot file is free.
        /// </summary>
        public void Flush()
        {
            _etwCapture!.Flush();
            // A fixed 250 ms pause gives the ETW flush time to deliver buffered events before the
            // files are touched.
            Thread.Sleep(250);

            _etwTraceEventHandler!.FlushSplunk();

            // Only one flush snapshot is kept; any earlier one, zipped or not, is removed before
            // the new one is made.
            DeleteFlushFile();

            string? archivingFilePathName = null;
            var traceEventHandler = _etwCapture.TraceEventHandler!;
            try
            {
                // While the wrapper is installed, each event passes through its lock. Holding that
                // same lock here means no event is written while the provider swaps files.
                _etwCapture.TraceEventHandler = new RecordHandlerWithLock(traceEventHandler);
                lock (_etwCapture.TraceEventHandler)
                {
                    // close and re-open the current files

                    if (_compressionLevel == CompressionLevel.NoCompression)
                    {
                        // Flush returns true from this callback and Rotate returns false;
                        // CloseAndReopen decides what that value means.
                        _csvProvider!.CloseAndReopen(
                            () =>
                            {
                                archivingFilePathName = FlushCloseAndReopenAction();
                                return true;
                            });
                    }
                    else
                    {
                        _csvProvider!.CloseAndReopen(
                            () =>
                            {
                                archivingFilePathName = FlushCloseAndReopenActionWithCompression();
                                return true;
                            });
                    }
                }
            }
            finally
            {
                // Restores the original handler even when CloseAndReopen throws, so capture never
                // stays routed through the wrapper.
                _etwCapture.TraceEventHandler = traceEventHandler;
            }

            if (archivingFilePathName is { })
            {
                // The method waits until the produced copy or zip can be opened exclusively before
                // returning, so callers get a finished file; a zip that failed is not waited for.
                WaitForFileToBeUnlocked(
                    _compressionLevel == CompressionLevel.NoCompression
                        ? Path.ChangeExtension(archivingFilePathName, _csvProvider!.FileExtension)
                        : Path.ChangeExtension(archivingFilePathName, ".zip"));
            }
        }

        /// <summary>
        /// Deletes every file in the provider folder whose name is the base name, a
        /// timestamp-shaped part, anything, then !---FLUSH---! and any extension. This matches both
        /// CSV copies and zips. Files that cannot be deleted are skipped.
        /// </summary>
        private void DeleteFlushFile()
        {
            foreach (var flush in Directory.EnumerateFiles(
                         _csvProvider!.FolderPath,
                         _csvProvider.BaseFileNameWithoutExtension + ".????-??-??.??.??.*.!---FLUSH---!.*",
                         SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(flush);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Copies the live file to a flush name and returns that name. With FileExtension ".csv"
        /// and 3 counted errors, "dir\a.b.csv" becomes "dir\a.b.(Errors=3).csv", and
        /// ChangeExtension then gives "dir\a.b.(Errors=3).!---FLUSH---!.csv".
        /// </summary>
        private string FlushCloseAndReopenAction()
        {
            var filePathName = _csvProvider!.FilePathName;
            var flushFilePathname = Path.ChangeExtension(
                _errorCount == 0 ? filePathName : GetFilePathNameWithErrorCount(),
                ".!---FLUSH---!" + _csvProvider.FileExtension);

            // Overwrites any earlier snapshot that DeleteFlushFile could not remove.
            File.Copy(filePathName, flushFilePathname, true);
            return flushFilePathname;
        }

        /// <summary>
        /// Zips the live file directly to a flush-named zip and returns its path, or null when the
        /// zip could not be written, so that Flush skips the wait.
        /// </summary>
        private string? FlushCloseAndReopenActionWithCompression()
        {
            var filePathName = _csvProvider!.FilePathName;
            var flushFilePathname = Path.ChangeExtension(
                _errorCount == 0 ? filePathName : GetFilePathNameWithErrorCount(),
                ".!---FLUSH---!" + _csvProvider.FileExtension);

            // ChangeExtension replaces only the last extension, so "a.b.!---FLUSH---!.csv" becomes
            // "a.b.!---FLUSH---!.zip".
            var zipFilePathname = Path.ChangeExtension(flushFilePathname, ".zip");
            // The snapshot is zipped straight from the live file, and the entry keeps the flush
            // name with the CSV extension. Without a zip there is nothing to wait for.
            return CreateZipFile(filePathName, zipFilePathname, Path.GetFileName(flushFilePathname)) ? zipFilePathname : null;
        }

        /// <summary>
        /// Like Flush, but the live file is moved to a unique !---ROTATE---! name instead of
        /// copied, and only when the sorting handler reports something to rotate. A result of 0 or
        /// 1 leaves archivingFilePathName null, so nothing is renamed and nothing is waited for.
        /// </summary>
        public void Rotate()
        {
            _etwCapture!.Flush();
            Thread.Sleep(250);

            _etwTraceEventHandler!.FlushSplunk();

            DeleteFlushFile();

            string? archivingFilePathName = null;
            var traceEventHandler = _etwCapture.TraceEventHandler!;
            try
            {
                _etwCapture.TraceEventHandler = new RecordHandlerWithLock(traceEventHandler);
                lock (_etwCapture.TraceEventHandler)
                {
                    if (_etwTraceEventHandler!.FlushSortingHandler() > 1) // has it something to rotate?
                    {
                        string rotateArchiving;
                        string rotateArchivingFormat;

                        if (_compressionLevel == CompressionLevel.NoCompression)
                        {
                            // Without compression the rotated file keeps the CSV extension and is
                            // already its final archive. With compression it ends in .archiving,
                            // which the archiver's pattern picks up and zips.
                            rotateArchiving = "!---ROTATE---!" + _csvProvider!.FileExtension;
                            // The format inserts a three-digit counter on name collisions; an
                            // example is traced in RotateCloseAndReopenAction.
                            rotateArchivingFormat = "{0}{1:000}." + rotateArchiving;
                        }
                        else
                        {
                            rotateArchiving = "!---ROTATE---!.archiving";
                            rotateArchivingFormat = "{0}{1:000}." + rotateArchiving;
                        }

                        _csvProvider!.CloseAndReopen(
                            () =>
                            {
                                archivingFilePathName = RotateCloseAndReopenAction(rotateArchiving, rotateArchivingFormat);
                                // Unlike Flush, this callback returns false to CloseAndReopen.
                                return false;
                            });
                    }
                }
            }
            finally
            {
                _etwCapture.TraceEventHandler = traceEventHandler;
            }

            if (archivingFilePathName is { })
            {
                // Without compression the renamed file is waited for under its CSV extension; with
                // compression the wait targets the zip the archiver will write from the .archiving
                // file.
                WaitForFileToBeUnlocked(
                    _compressionLevel == CompressionLevel.NoCompression
                        ? Path.ChangeExtension(archivingFilePathName, _csvProvider!.FileExtension)
                        : Path.ChangeExtension(archivingFilePathName, ".zip"));
            }
        }

        /// <summary>
        /// This blocks until the file can be opened with no sharing, which means its writer has
        /// released it. Any exception, including a missing file, only leads to another try one
        /// second later, for up to 60 tries: a zip that failed is never written.
        /// </summary>
        private static void WaitForFileToBeUnlocked(string filePathName)
        {
            // The first try happens only after a one-second sleep, so even a free file costs one
            // second, and the whole wait is capped near 60 seconds.
            var i = 1;
            while (i <= 60)
            {
                try
                {
                    Thread.Sleep(1000);

                    // FileShare.None makes the open fail while any other handle is still open on
                    // the file.
                    using (new FileStream(
                               filePathName,
                               FileMode.Open,
                               FileAccess.Read,
                               FileShare.None,
                               255,
                               FileOptions.WriteThrough | FileOptions.SequentialScan))
                    {
                        break;
                    }
                }
                catch
                {
                    // ignore
                }

                i++;
            }
        }

        /// <summary>
        /// Moves the live file to a rotation name and returns the name used. ChangeExtension with
        /// an empty string keeps the final period, so "dir\a.b.csv" becomes "dir\a.b." and then
        /// "dir\a.b.!---ROTATE---!.csv". Each collision moves on to
        /// "dir\a.b.001.!---ROTATE---!.csv", then "002", and so on.
        /// </summary>
        private string RotateCloseAndReopenAction(string rotateArchiving, string rotateArchivingFormat)
        {
            var filePathName = _csvProvider!.FilePathName;
            var rotateFilePathname = Path.ChangeExtension(
                _errorCount == 0 ? filePathName : GetFilePathNameWithErrorCount(),
                string.Empty);

            var archivingFilePathName = rotateFilePathname + rotateArchiving;

            var i = 1;
            while (true)
            {
                try
                {
                    // File.Move does not overwrite, so an existing destination raises the
                    // already-exists IOException handled below.
                    File.Move(filePathName, archivingFilePathName);
                    break;
                }
                catch (IOException ex)
                {
                    // Any other IOException, such as a missing source file, propagates to the
                    // caller. The loop has no upper bound on retries; it ends only when a free
                    // name is found or a different error is thrown.
                    if (ex.HResult != unchecked((int)0x800700B7)) // if ERROR_ALREADY_EXISTS
                    {
                        throw;
                    }
                    else
                    {
                        // The counter starts at 1, so the second attempt uses "001". The invariant
                        // culture keeps the digits plain.
                        archivingFilePathName = string.Format(
                            CultureInfo.InvariantCulture,
                            rotateArchivingFormat,
                            rotateFilePathname,
                            i);
                    }
                }

                i++;
            }

            return archivingFilePathName;
        }

        /// <summary>
        /// For SiteId None this compares the registry revision with the cached one and returns
        /// early when they match, unless force is set. Otherwise, and always for other sites, it
        /// disposes and rebuilds the capture and handler. Each step has its own try, so one failure
        /// does not stop the rest. If ConfigEtwCapture throws, _etwCapture stays null, the wait
        /// below fails and is logged, and every Can* property reports false.
        /// </summary>
        public void ApplyConfig(bool force)
        {
            // Stays 0 when the registry value is missing, so a missing value matches a cache that
            // also never read one.
            long splunkConfigRevisionFromRegistry = 0;
            if (_cdfCaptureService.SiteId == SiteIds.None)
            {
                if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfigRevision", RegistryValueKind.QWord) is long splunkConfigRevision)
                {
                    splunkConfigRevisionFromRegistry = splunkConfigRevision;
                }

                if (_splunkConfigRevision == splunkConfigRevisionFromRegistry)
                {
                    _traceModule.TraceVerbose("CsvSession.ApplyConfig - Nothing to do because cached Splunk config revision: {0} is the same as registry config revision", _splunkConfigRevision);

                    if (!force)
                    {
                        return;
                    }
                }
                else
                {
                    _traceModule.TraceVerbose("CsvSession.ApplyConfig - Re-initializing Splunk because cached config revision: {0} is different than registry value: {1}", _splunkConfigRevision, splunkConfigRevisionFromRegistry);
                }
            }

            try
            {
                // The capture is disposed before its handler, so no event arrives at a handler
                // that is already disposed.
                DisposeEtwCapture();
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.ApplyConfig - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                DisposeEtwTraceEventHandler();
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.ApplyConfig - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                ConfigEtwCapture();
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.ApplyConfig - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                // This step runs even when the rebuild failed; the null-forgiving dereference then
                // throws into the catch below.
                if (_etwCapture!.HasModuleName("CdfCaptureService"))
                {
                    Tracing.Log.WaitForCaptureToStart();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.ApplyConfig - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }

            if (_cdfCaptureService.SiteId == SiteIds.None)
            {
                // The cache is updated even if the rebuild failed, so the next unforced call with
                // the same revision skips the rebuild.
                _splunkConfigRevision = splunkConfigRevisionFromRegistry;

                try
                {
                    UpdateSplunkStatus();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.ApplyConfig - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// All four properties share one test: a capture exists.
        /// </summary>
        public bool CanFlush => _etwCapture is { };
        public bool CanRotate => _etwCapture is { };
        public bool CanApplyConfig => _etwCapture is { };
        public bool CanStop => _etwCapture is { };

        /// <summary>
        /// Shuts everything down with a five-minute join timeout passed to both worker-thread
        /// stops.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                try
                {
                    var timeout = TimeSpan.FromMinutes(5);

                    // Interlocked.Exchange makes sure a second Stop finds null and does not
                    // dispose the reader twice.
                    Interlocked.Exchange(ref _dataStoreReader, null)?.Dispose();

                    StopCapture(timeout);
                    // StopCapture has already stopped the upload thread, so this call returns at
                    // its null check unless that stop threw first.
                    StopAzureStorageUploadThread(timeout);
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.Stop - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// Returns -2 when the handler is not initialized, -1 when the key cannot be created, and
        /// otherwise the count it stores. A missing value gives 0, a stored 4 gives 5, and a
        /// negative stored value restarts at 1. RegistryOptions.Volatile keeps a newly created key
        /// in memory only, so it is gone after a reboot.
        /// </summary>
        private int UpdateSplunkStatus()
        {
            if (!_etwTraceEventHandler!.IsSplunkInitialized)
            {
                return -2;
            }

            using var key = Registry.LocalMachine.CreateSubKey(
                CdfCaptureServiceSplunkReg,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryOptions.Volatile);

            if (key is null)
            {
                return -1;
            }

            int tryAgainCount;
            // The value is written as a DWord, which comes back as an int. Any other type is
            // treated as missing.
            if (key.GetValue(ConfigRefreshCountName) is int countFromRegistry)
            {
                if (countFromRegistry >= 0)
                {
                    tryAgainCount = ++countFromRegistry;
                }
                else
                {
                    tryAgainCount = 1;
                }
            }
            else
            {
                tryAgainCount = 0;
            }

            key.SetValue(ConfigRefreshCountName, tryAgainCount, RegistryValueKind.DWord);
            return tryAgainCount;
        }

        /// <summary>
        /// Returns false when the key does not exist. Deleting with throwOnMissingValue false also
        /// succeeds when the value is already gone.
        /// </summary>
        private static bool RemoveSplunkStatus()
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                CdfCaptureServiceSplunkReg,
                RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (key is null)
            {
                return false;
            }

            key.DeleteValue(ConfigRefreshCountName, false);
            return true;
        }

        /// <summary>
        /// ArchiveFile handler for NoCompression mode. When errors were counted, the just-closed
        /// file is renamed to its ".(Errors=N)" name unless the service command is Stop. The count
        /// is reset in the finally block, whether the rename happened, was skipped or threw.
        /// </summary>
        private void ArchiveFile(object? sender, EventArgs e)
        {
            using var performanceTracker = _traceModule.TraceEntryExit("CsvSession.ArchiveFile - FilePathName=\"{0}\"", _csvProvider!.FilePathName);
            try
            {
                if (_errorCount > 0)
                {
                    try
                    {
                        if (_cdfCaptureService.ServiceCommand != ServiceCommands.Stop)
                        {
                            // GetFilePathNameWithErrorCount is built from the same FilePathName,
                            // so the file keeps its folder and only the tag changes.
                            File.Move(_csvProvider.FilePathName, GetFilePathNameWithErrorCount());
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // ignore
                    }
                    finally
                    {
                        _errorCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.ArchiveFile - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// ArchiveFile handler for compression mode. The closed file is renamed to .archiving for
        /// the archiver thread. During Stop the rename is skipped and the file keeps its CSV
        /// extension, which the archiver's final sweep then zips.
        /// </summary>
        private void ArchiveFileWithCompression(object? sender, EventArgs e)
        {
            try
            {
                var filePathName = _csvProvider!.FilePathName;
                // "dir\a.b.csv" becomes "dir\a.b.archiving", or "dir\a.b.(Errors=2).archiving"
                // when two errors were counted.
                var archivingFilePathName = Path.ChangeExtension(
                    _errorCount == 0 ? filePathName : GetFilePathNameWithErrorCount(),
                    ".archiving");

                try
                {
                    if (_cdfCaptureService.ServiceCommand != ServiceCommands.Stop)
                    {
                        File.Move(filePathName, archivingFilePathName);
                    }
                }
                catch (FileNotFoundException)
                {
                    // ignore
                }
                finally
                {
                    _errorCount = 0;

                    // Set in the finally block, so the archiver wakes even when the rename failed
                    // or was skipped.
                    _archiverEvent!.Set();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.ArchiveFileWithCompression - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Each pass waits for the event and then zips every .archiving file for this base name,
        /// deleting each source once its zip is written. After a stop request ends the loop, a
        /// final sweep zips any leftover CSV files except the live one. This depends on
        /// _csvProvider still being set, which is why DisposeCsvProvider stops this thread before
        /// clearing that field.
        /// </summary>
        private void ArchiverThread()
        {
            using var performanceTracker = _traceModule.TraceEntryExit("CsvSession.ArchiverThread");
            try
            {
                bool running;
                do
                {
                    _ = _archiverEvent!.WaitOne();
                    // Read after the wake, so a stop during a pass still gets one more (drain) pass.
                    running = _archiverThread is { };

                    // The pattern keeps the archiver to files of this provider that carry the
                    // rolled-file timestamp shape and end in .archiving.
                    foreach (var archivingFile in Directory.EnumerateFiles(
                                 _csvProvider!.FolderPath,
                                 _csvProvider.BaseFileNameWithoutExtension + ".????-??-??.??.??.*.archiving",
                                 SearchOption.TopDirectoryOnly))
                    {
                        // The one-second pauses apply only while running; during the drain pass
                        // after a stop they are skipped so the files are finished quickly.
                        if (_archiverThread is { })
                        {
                            Thread.Sleep(1000);
                        }
                        _traceModule.TraceInformation("CsvSession.ArchiverThread - Zip: \"{0}\"...", archivingFile);
                        using (_traceModule.TracePerformance("CsvSession.ArchiverThread - \"{0}\" Took: {{Elapsed}}", archivingFile))
                        {
                            var zipFilePathname = Path.ChangeExtension(archivingFile, ".zip");
                            // The entry gets the CSV extension back, so "a.b.archiving" is stored
                            // as "a.b.csv" and "x.!---ROTATE---!.archiving" as
                            // "x.!---ROTATE---!.csv".
                            var entryName = Path.GetFileNameWithoutExtension(archivingFile) + _csvProvider.FileExtension;
                            // A file that could not be zipped is kept for the next pass.
                            if (!CreateZipFile(archivingFile, zipFilePathname, entryName))
                            {
                                continue;
                            }
                            if (_archiverThread is { })
                            {
                                Thread.Sleep(1000);
                            }
                            try
                            {
                                _traceModule.TraceInformation(
                                    "CsvSession.ArchiverThread - Delete: \"{0}\"...",
                                    archivingFile);
                                // Deleted only after the zip was written. If the delete fails, the
                                // next pass zips the file again, and CreateZipFile replaces the
                                // earlier zip.
                                File.Delete(archivingFile);
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    _traceModule.TraceError(
                                        "CsvSession.ArchiverThread - Error: {0}",
                                        ex);
                                }
                                catch
                                {
                                    // ignore
                                }
                            }
                        }
                    }
                }
                while (running);

                // The final sweep runs once after the loop. It catches CSV files whose rename to
                // .archiving was skipped during Stop and rotated files that were never renamed.
                foreach (var file in Directory.EnumerateFiles(
                             _csvProvider!.FolderPath,
                             _csvProvider.BaseFileNameWithoutExtension + ".????-??-??.??.??.*" + _csvProvider.FileExtension,
                             SearchOption.TopDirectoryOnly))
                {
                    // Exact string comparison with the live file name keeps the file still open
                    // for writing from being zipped and deleted.
                    if (file != _csvProvider.FilePathName)
                    {
                        _traceModule.TraceInformation("CsvSession.ArchiverThread - Zip: \"{0}\"...", file);
                        using (_traceModule.TracePerformance("CsvSession.ArchiverThread - \"{0}\" Took: {{Elapsed}}", file))
                        {
                            var zipFilePathname = Path.ChangeExtension(file, ".zip");
                            // For a CSV file the entry name equals the file name, for example
                            // "a.b.csv".
                            var entryName = Path.GetFileNameWithoutExtension(file) + _csvProvider.FileExtension;
                            if (!CreateZipFile(file, zipFilePathname, entryName))
                            {
                                continue;
                            }

                            try
                            {
                                _traceModule.TraceInformation(
                                    "CsvSession.ArchiverThread - Delete: \"{0}\"...",
                                    file);
                                File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    _traceModule.TraceError(
                                        "CsvSession.ArchiverThread - Error: {0}",
                                        ex);
                                }
                                catch
                                {
                                    // ignore
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError(
                        "CsvSession.ArchiverThread - Error: {0}",
                        ex);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// False when the zip could not be written; a partial zip is then removed.
        /// </summary>
        private bool CreateZipFile(string sourceFilePathName, string zipFilePathname, string entryName)
        {
            // Returns true when the zip was written; on failure the partial zip is removed and the
            // source file is left in place for the caller.
            try
            {
                try
                {
                    // ZipFile.Open in Create mode will not overwrite an existing file, so any
                    // earlier zip of the same name is removed first.
                    File.Delete(zipFilePathname);
                }
                catch
                {
                    // ignore
                }

                using (var zip = ZipFile.Open(
                           zipFilePathname,
                           ZipArchiveMode.Create))
                {
                    _ = zip.CreateEntryFromFile(
                        sourceFilePathName,
                        entryName,
                        _compressionLevel);
                }
                // Each successful zip wakes the upload thread, or does nothing when no upload
                // thread was started.
                SetAzureStorageUploadEvent();
                return true;
            }
            catch (Exception ex)
            {
                var handled = false;

                // The low 16 bits of the HResult hold the Win32 error code, so a full disk is
                // recognized whatever the facility bits are.
                if (ex is IOException ioex && (ioex.HResult & 0xffff) == 0x70) // ERROR_DISK_FULL(112)
                {
                    // On a full disk the provider rechecks free space using the zip average size
                    // and may lower its trail count. This case is logged as a warning at most, not
                    // as an error.
                    if (_csvProvider!.CheckAvailableFreeSpace(DefaultZipArchiveFileAverageSize, 0))
                    {
                        _traceModule.TraceWarning("CsvSession.ArchiverThread - Lowered _csvProvider.TrailCount to: {0}", _csvProvider.TrailCount);
                    }
                    handled = true;
                }
                if (!handled)
                {
                    try
                    {
                        _traceModule.TraceError(
                            "CsvSession.ArchiverThread - Error: {0}",
                            ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
                try
                {
                    // Removes any partial zip, so a file that failed halfway is never taken for a
                    // finished archive by the upload pass.
                    File.Delete(zipFilePathname);
                }
                catch
                {
                    // ignore
                }
                return false;
            }
        }

        /// <summary>
        /// The event starts signalled, so the new thread makes one pass at once. A background
        /// thread does not keep the process alive.
        /// </summary>
        private void StartArchiverThread()
        {
            _archiverEvent = new AutoResetEvent(true);
            _archiverThread = new Thread(ArchiverThread)
            {
                Name = "ArchiverThread",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            _archiverThread.Start();
        }

        /// <summary>
        /// Clears the thread field before setting the event, so the woken loop reads that as a stop
        /// and makes one final drain pass. A zero timeout becomes ten seconds. The Join result is
        /// ignored, so a thread still busy after the timeout carries on while the event is
        /// disposed.
        /// </summary>
        private void StopArchiverThread(TimeSpan timeout = default)
        {
            if (_archiverThread is null)
            {
                return;
            }

            try
            {
                if (timeout == default)
                {
                    timeout = TimeSpan.FromSeconds(10);
                }

                var workerThread = _archiverThread;
                _archiverThread = null;

                _ = _archiverEvent!.Set();
                _ = workerThread.Join(timeout);
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.StopArchiverThread - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                Interlocked.Exchange(ref _archiverEvent, null)?.Dispose();
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.StopArchiverThread - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Loops while the thread field is non-null, each time waiting for the event. It gets a SAS
        /// credential lazily and keeps it until a 403 response. Each pass uploads zips not yet
        /// uploaded and renames them to .U.zip. An extra pass runs when a rotation completes during
        /// a pass.
        /// </summary>
        private void AzureStorageUploadThread()
        {
            using var performanceTracker = _traceModule.TraceEntryExit("CsvSession.AzureStorageUploadThread");

            var folderPath = _csvProvider!.FolderPath;
            var baseFileNameWithoutExtension = _csvProvider.BaseFileNameWithoutExtension;
            // These ids are cached once read as non-empty and are not re-read afterward, even
            // after a 403 clears the credential.
            string? controlPlaneIdValue = null;
            string? tenantIdValue = null;
            AzureSasCredential? credential = null;
            while (_azureStorageUploadThread is { })
            {
                try
                {
                    _ = _azureStorageUploadEvent!.WaitOne();

                    if (credential is null)
                    {
                        string? sasToken = null;

                        if (_cdfCaptureService.SiteId == SiteIds.None)
                        {
                            if (controlPlaneIdValue == null)
                            {
                                controlPlaneIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "ControlPlaneId", null) as string;
                                if (string.IsNullOrEmpty(controlPlaneIdValue))
                                {
                                    _traceModule.TraceVerbose("CsvSession.AzureStorageUploadThread - ControlPlaneId not available");
                                    // Continue returns to the top of the loop, so the lookup is
                                    // retried only after the next signal, typically the next
                                    // finished zip.
                                    continue;
                                }
                            }

                            if (tenantIdValue == null)
                            {
                                tenantIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "TenantId", null) as string;
                                if (string.IsNullOrEmpty(tenantIdValue))
                                {
                                    _traceModule.TraceVerbose("CsvSession.AzureStorageUploadThread - TenantIdValue not available");
                                    continue;
                                }
                            }

                            const string keyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy";
                            // The protected configuration is read as raw bytes; a value of any
                            // other type counts as absent.
                            var value = Registry.GetValue(keyName, "AzureConfig", null) as byte[];

                            if (value is { })
                            {
                                try
                                {
                                    string[] extraEntropy;
                                    var serverId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CloudServices\AgentFoundation", "EdgeServerId", null) as string;
                                    if (serverId != null)
                                    {
                                        // DpapiDataProtector forms its entropy from the
                                        // application name, primary purpose and these specific
                                        // purposes. Unprotect succeeds only when all of them match
                                        // the values used to protect the data.
                                        extraEntropy = [tenantIdValue, serverId];
                                    }
                                    else
                                    {
                                        extraEntropy = [tenantIdValue];
                                    }
                                    var dataProtector = new DpapiDataProtector("CdfCaptureService", controlPlaneIdValue, extraEntropy);
                                    var unprotected = dataProtector.Unprotect(value);
                                    using MemoryStream stream = new MemoryStream(unprotected);
                                    var dataContractJsonSerializer = new DataContractJsonSerializer(typeof(AzureConfig));
                                    // Only sasToken is taken from the deserialized configuration.
                                    var azureConfig = (AzureConfig)dataContractJsonSerializer.ReadObject(stream);
                                    sasToken = azureConfig.sasToken;
                                }
                                catch (Exception ex)
                                {
                                    // A failure is only logged; the empty-token check below then
                                    // skips the pass.
                                    _traceModule.TraceError("CsvSession.AzureStorageUploadThread - Unable to obtain AzureConfig. Error: {0}", ex);
                                }
                            }

                            if (string.IsNullOrEmpty(sasToken))
                            {
                                _traceModule.TraceVerbose("CsvSession.AzureStorageUploadThread - SasToken not available in registry");
                                continue;
                            }
                        }
                        else
                        {
                            sasToken = ConfigurationManager.AppSettings["CsvSession.StorageAccountToken"];
                            if (string.IsNullOrWhiteSpace(sasToken))
                            {
                                _traceModule.TraceVerbose("CsvSession.AzureStorageUploadThread - SasToken not available in .config file");
                                // Returning ends the thread for good. OnStart starts this thread
                                // for such sites only when the token is set, so this is reached
                                // only if the setting is removed afterward.
                                return;
                            }
                        }

                        // Cached across passes. It is recreated only after a 403 response sets it
                        // back to null.
                        credential = new AzureSasCredential(sasToken);
                    }

                    ServiceCommands serviceCommandAtStart;
                    do
                    {
                        // Remembers the command at the start of the pass, so a rotation that
                        // completes during the pass triggers one more pass.
                        serviceCommandAtStart = _cdfCaptureService.ServiceCommand;

                        // Only zips with this base name and the rolled-file timestamp shape are
                        // considered.
                        foreach (var file in Directory.EnumerateFiles(
                                     folderPath,
                                     baseFileNameWithoutExtension + ".????-??-??.??.??.*.zip",
                                     SearchOption.TopDirectoryOnly))
                        {
                            // Once a stop has cleared the thread field, the pass stops early,
                            // unless the command is RotateCompleted, which lets that pass finish.
                            if (_azureStorageUploadThread is null &&
                                _cdfCaptureService.ServiceCommand != ServiceCommands.RotateCompleted)
                            {
                                break;
                            }

                            // Skips zips already uploaded, which end in .U.zip, and flush
                            // snapshots, which are never uploaded here.
                            if (!file.EndsWith(".U.zip", StringComparison.OrdinalIgnoreCase) &&
                                !file.EndsWith("!---FLUSH---!.zip", StringComparison.OrdinalIgnoreCase))
                            {
                                //File is probably still being written to. Let's wait some time before trying to upload.
                                Thread.Sleep(1000);

                                if (_azureStorageUploadThread is null &&
                                    _cdfCaptureService.ServiceCommand != ServiceCommands.RotateCompleted)
                                {
                                    break;
                                }

                                try
                                {
                                    _traceModule.TraceInformation("CsvSession.AzureStorageUploadThread - File: \"{0}\"...", file);

                                    using (_traceModule.TracePerformance("CsvSession.AzureStorageUploadThread - \"{0}\" Took: {{Elapsed}}", file))
                                    {
                                        // "dir\a.b.zip" becomes "dir\a.b.U.zip", the name that
                                        // marks a completed upload.
                                        var zipFileUploaded = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file)) + ".U" + Path.GetExtension(file);

                                        // For case when there might be another file with the same name
                                        if (File.Exists(zipFileUploaded))
                                        {
                                            // Clears a stale marker file of the same name so the
                                            // rename after upload does not fail.
                                            File.Delete(zipFileUploaded);
                                        }

                                        // For these backslash-separated paths, the last segment is
                                        // the bare file name.
                                        var fileParts = file.Split('\\');
                                        var fileName = fileParts[fileParts.Length - 1];

                                        // The folder timestamp comes from the creation time of a
                                        // fixed environment descriptor log file, so every upload
                                        // from one environment start shares a folder.
                                        var startTimeVmDescriptor = File.GetCreationTime(@"C:\Logs\EnvironmentDescriptor.log");
                                        // Parts are not zero-padded: month 3, day 7, hour 9 give
                                        // "_3_7_9" after the year.
                                        var startTimestamp = startTimeVmDescriptor.Year.ToString(CultureInfo.InvariantCulture) + "_" + startTimeVmDescriptor.Month + "_" + startTimeVmDescriptor.Day + "_" + startTimeVmDescriptor.Hour;

                                        // Keeps the first two dash-separated parts of the machine
                                        // name, so "AB-CD-EF-01" gives "AB-CD". A name without a
                                        // dash is used whole.
                                        string deliveryGroupName = string.Join("-", Environment.MachineName.Split('-').Take(2));
                                        // The blob path is group\machine\timestamp\file inside the
                                        // container.
                                        var filePathInContainer = deliveryGroupName + "\\" + Environment.MachineName + "\\" + startTimestamp + "\\" + fileName;
                                        var logsDomain = "logs.blob.core.windows.net/";

                                        if (_etwTraceEventHandler != null &&
                                            credential is { })
                                        {
                                            Uri blobUri;

                                            // The domain is appended directly after the
                                            // control-plane id, so the storage account name is the
                                            // id followed by "logs".
                                            if (!string.IsNullOrEmpty(_etwTraceEventHandler.ControlPlaneIdValue))
                                            {
                                                //Checking for Gov Azure
                                                if (Regex.IsMatch(_etwTraceEventHandler.ControlPlaneIdValue, "gov"))
                                                {
                                                    logsDomain = "logs.blob.core.usgovcloudapi.net/";
                                                }
                                                blobUri = new Uri("https://" + _etwTraceEventHandler.ControlPlaneIdValue + logsDomain + GetLogsContainerName(_etwTraceEventHandler.TenantIdValue) + "/" + filePathInContainer);
                                            }
                                            else
                                            {
                                                // Without a control-plane id, the configured
                                                // container URI is used and the blob gets only the
                                                // file name, with no folder path.
                                                blobUri = new Uri(ConfigurationManager.AppSettings["CsvSession.StorageContainerUri"] + "/" + fileName);
                                            }

                                            var blobClient = new BlobClient(blobUri, credential, null);

                                            try
                                            {
                                                // Upload without the overwrite option fails when the
                                                // blob exists. That case is caught below and treated
                                                // as uploaded, so the file is still renamed.
                                                _ = blobClient.Upload(file);
                                            }
                                            catch (RequestFailedException ex)
                                                when (ex.ErrorCode == "BlobAlreadyExists")
                                            {
                                                // ignore
                                            }

                                            // Upload succeeded, rename file to <filename>.U.zip to persist upload status
                                            File.Move(file, zipFileUploaded);
                                            // Reached only after the rename, so a logged file is
                                            // never picked up again by a later pass.
                                            _traceModule.TraceInformation("CsvSession.AzureStorageUploadThread - Renamed: \"{0}\" (Uploaded to: \"{1}\")", zipFileUploaded, blobUri);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    try
                                    {
                                        _traceModule.TraceError("CsvSession.AzureStorageUploadThread - Error uploading '{0}': {1}", file, ex);
                                        // Any other failure leaves the file unrenamed, and the
                                        // next pass retries it.
                                        if (ex is RequestFailedException rfe && rfe.Status == 403)
                                        {
                                            credential = null; // SAS token expired. We need to regenerate it.
                                            // Break ends this pass early; the next loop iteration
                                            // waits for a signal and then fetches a new token.
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                        // ignore
                                    }
                                }
                            }
                        }
                    } while (_cdfCaptureService.ServiceCommand == ServiceCommands.RotateCompleted &&
                                 serviceCommandAtStart != ServiceCommands.RotateCompleted); // do another pass here to be sure we haven't missed any file
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.AzureStorageUploadThread - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// Azure blob container names must be at least three characters long. Ids of two or fewer
        /// characters get a "-logs" suffix, so "ab" becomes "ab-logs", while "abc" is used
        /// unchanged.
        /// </summary>
        private static string GetLogsContainerName(string customerId)
        {
            if (customerId.Length <= 2)
            {
                return $"{customerId}-logs";
            }

            return customerId;
        }

        /// <summary>
        /// Called after every successful zip, from the archiver thread or from the thread running
        /// Flush. It does nothing when the upload thread was never started or has been stopped.
        /// </summary>
        private void SetAzureStorageUploadEvent()
        {
            if (_azureStorageUploadEvent is null)
            {
                return;
            }

            using var performanceTracker = _traceModule.TraceEntryExit("CsvSession.SetAzureStorageUploadEvent");

            try
            {
                _ = _azureStorageUploadEvent.Set();
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.SetAzureStorageUploadEvent - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// The event starts signalled, so zips left from an earlier run are uploaded right after
        /// start.
        /// </summary>
        private void StartAzureStorageUploadThread()
        {
            using var performanceTracker = _traceModule.TraceEntryExit("CsvSession.StartAzureStorageUploadThread");

            _azureStorageUploadEvent = new AutoResetEvent(true);
            _azureStorageUploadThread = new Thread(AzureStorageUploadThread)
            {
                Name = "AzureStorageUploadThread",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            _azureStorageUploadThread.Start();
        }

        /// <summary>
        /// Follows the same protocol as StopArchiverThread: the field is cleared before the event
        /// is set, a zero timeout becomes ten seconds, and the Join result is ignored. A second
        /// call returns at the null check.
        /// </summary>
        private void StopAzureStorageUploadThread(TimeSpan timeout = default)
        {
            if (_azureStorageUploadThread is null)
            {
                return;
            }

            using var performanceTracker = _traceModule.TraceEntryExit("CsvSession.StopAzureStorageUploadThread");
            try
            {
                if (timeout == default)
                {
                    timeout = TimeSpan.FromSeconds(10);
                }

                var workerThread = _azureStorageUploadThread;
                _azureStorageUploadThread = null;

                workerThread.Priority = ThreadPriority.Normal;

                // This wake-up lets a thread blocked in WaitOne see the null field and leave its
                // loop.
                _ = _azureStorageUploadEvent!.Set();
                _ = workerThread.Join(timeout);
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.StopAzureStorageUploadThread - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                // Interlocked.Exchange makes sure the event is disposed at most once across
                // repeated stops.
                Interlocked.Exchange(ref _azureStorageUploadEvent, null)?.Dispose();
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.StopAzureStorageUploadThread - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Recovers the error count from an ".(Errors=N)" tag that sits just before the extension.
        /// For "a.(Errors=12).csv" with FileExtension ".csv", the tag starts at index 1, and the
        /// length is 17 - 1 - 9 - 1 - 4 = 2, so "12" is parsed. Nine is the length of ".(Errors="
        /// and the extra one is the closing parenthesis. A name without the tag leaves the count
        /// unchanged.
        /// </summary>
        private void TryParseErrorCount()
        {
            var filePathName = _csvProvider!.FilePathName;
            var index = filePathName.LastIndexOf(".(Errors=", StringComparison.Ordinal);

            if (index >= 0)
            {
                var errorCountStringLength = filePathName.Length - index - 9 - 1 - _csvProvider.FileExtension.Length;

                if (errorCountStringLength > 0)
                {
                    // A tag that does not parse sets the count to 0.
                    _ = int.TryParse(filePathName.Substring(index + 9, errorCountStringLength), out _errorCount);
                }
            }
        }

        /// <summary>
        /// Builds the current file name with the present error count. "a.csv" with 3 errors gives
        /// "a.(Errors=3).csv", and "a.(Errors=12).csv" with 15 errors gives "a.(Errors=15).csv",
        /// because everything after the equals sign is replaced. The name is assumed to end with
        /// FileExtension.
        /// </summary>
        private string GetFilePathNameWithErrorCount()
        {
            var filePathName = _csvProvider!.FilePathName;
            var index = filePathName.LastIndexOf(".(Errors=", StringComparison.Ordinal);

            if (index < 0)
            {
                return filePathName.Substring(0, filePathName.Length - _csvProvider.FileExtension.Length) + ".(Errors=" + _errorCount + ")" + _csvProvider.FileExtension;
            }

            return filePathName.Substring(0, index + 9) + _errorCount + ")" + _csvProvider.FileExtension;
        }

        /// <summary>
        /// Uses StopCapture's default timeout, so each thread join waits at most ten seconds.
        /// </summary>
        public void OnStop()
        {
            lock (_lock)
            {
                try
                {
                    StopCapture();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.OnStop - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// The capture is flushed and disposed first so that no new events arrive. Splunk and the
        /// sorting handler are then drained, and the handler is disposed. The provider is disposed
        /// next, with a final STOP rename when the sorting flush returned more than 1. The upload
        /// thread is stopped last.
        /// </summary>
        private void StopCapture(TimeSpan timeout = default)
        {
            if (_etwCapture != null)
            {
                // flush events still in the buffer - we don't want to lose any
                _etwCapture.Flush();
                // wait flush to complete
                Thread.Sleep(250);
            }

            DisposeEtwCapture();

            long flushCount = 0;

            if (_etwTraceEventHandler != null)
            {
                _etwTraceEventHandler.FlushSplunk();
                // The count also decides the final STOP rename, just as the same count gates
                // Rotate.
                flushCount = _etwTraceEventHandler.FlushSortingHandler();
            }
            DisposeEtwTraceEventHandler();

            // Disposal also stops the archiver, whose drain pass zips the STOP file before the
            // upload thread is stopped.
            DisposeCsvProvider(flushCount > 1, timeout);

            StopAzureStorageUploadThread(timeout);
        }

        /// <summary>
        /// Runs each teardown step in its own try, so one failure still lets the rest run. The
        /// archiver is stopped here while _csvProvider is still set, so its final sweep can read
        /// the folder and base name. The provider is disposed without a STOP rename, and the second
        /// upload stop returns at once when the first already cleared the thread field.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                try
                {
                    _ = RemoveSplunkStatus();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                try
                {
                    StopArchiverThread();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                try
                {
                    StopAzureStorageUploadThread();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                try
                {
                    DisposeEtwCapture();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                try
                {
                    DisposeEtwTraceEventHandler();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                try
                {
                    DisposeCsvProvider(false);
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                try
                {
                    StopAzureStorageUploadThread();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.Dispose - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// Clears the global provider slot and disposes the provider. When rotate is true, the last
        /// file is then moved to a !---STOP---! name, and the archiver is stopped so its drain pass
        /// can zip that file. The finally block unhooks the compression handler and clears the
        /// field even when these steps throw.
        /// </summary>
        private void DisposeCsvProvider(bool rotate, TimeSpan timeout = default)
        {
            if (_csvProvider is null)
            {
                return;
            }

            try
            {
                try
                {
                    try
                    {
                        // The global slot is cleared before the instance is disposed.
                        Tracing.Log.Csv.TraceProvider = null;

                        _csvProvider.Dispose();

                        if (rotate)
                        {
                            if (_compressionLevel == CompressionLevel.NoCompression)
                            {
                                var rotateArchiving = "!---STOP---!" + _csvProvider.FileExtension;
                                var rotateArchivingFormat = "{0}{1:000}." + rotateArchiving;
                                // Uses the same collision numbering as Rotate, for example
                                // "a.b.!---STOP---!.csv", then "a.b.001.!---STOP---!.csv".
                                _ = RotateCloseAndReopenAction(rotateArchiving, rotateArchivingFormat);
                            }
                            else
                            {
                                // In compression mode the STOP file ends in .archiving, so the
                                // drain pass started by StopArchiverThread zips it.
                                _ = RotateCloseAndReopenAction("!---STOP---!.archiving", "{0}{1:000}.!---STOP---!.archiving");
                            }
                        }

                        // Must come after the STOP rename, so the drain pass sees the file, and
                        // before the field is cleared, which the archiver still reads.
                        StopArchiverThread(timeout);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            _traceModule.TraceError("CsvSession.DisposeCsvProvider - Error: {0}", ex);
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
                finally
                {
                    // Removing a delegate that was never subscribed has no effect, so this runs in
                    // either compression mode.
                    _csvProvider.ArchiveFile -= ArchiveFileWithCompression;
                    _csvProvider = null;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError("CsvSession.DisposeCsvProvider - Error: {0}", ex);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Interlocked.Exchange hands the capture to exactly one caller for disposal, so concurrent
        /// or repeated calls dispose it once. Errors are logged and swallowed.
        /// </summary>
        private void DisposeEtwCapture()
        {
            if (_etwCapture is { })
            {
                try
                {
                    Interlocked.Exchange(ref _etwCapture, null)?.Dispose();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.DisposeEtwCapture - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// Same single-dispose pattern as DisposeEtwCapture, applied to the event handler.
        /// </summary>
        private void DisposeEtwTraceEventHandler()
        {
            if (_etwTraceEventHandler is { })
            {
                try
                {
                    Interlocked.Exchange(ref _etwTraceEventHandler, null)?.Dispose();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _traceModule.TraceError("CsvSession.DisposeEtwTraceEventHandler - Error: {0}", ex);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the real handler so each event is delivered while holding this object's monitor.
        /// Flush and Rotate take the same monitor around CloseAndReopen, which holds events back
        /// until the file swap finishes.
        /// </summary>
        private sealed class RecordHandlerWithLock : IEtwTraceEventHandler
        {
            private readonly IEtwTraceEventHandler _traceRecordHandler;

            public RecordHandlerWithLock(IEtwTraceEventHandler traceRecordHandler) => _traceRecordHandler = traceRecordHandler;

            public void OnHandleTraceEvent(TraceEvent traceEvent)
            {
                // Locks on the wrapper instance itself, the very object Flush and Rotate lock. A
                // different lock object would let events slip through during the swap.
                lock (this)
                {
                    _traceRecordHandler.OnHandleTraceEvent(traceEvent);
                }
            }
        }

        #endregion Public Methods
    }
}
