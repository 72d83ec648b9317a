// Stand-in for the vendor's tracing library (Obrotro.Diagnostics.Tracing): the CSV trace provider,
// which writes one CSV row per CDF record to a rolling "Base.yyyy-MM-dd.HH.mm.ss.csv" file, raises
// ArchiveFile for each full file and keeps a trail of TrailCount archives.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    public sealed class CsvProvider : ICdfCaptureTraceRecordHandler, IDisposable
    {
        private const string DefaultBaseFileName = @"C:\Logs\CDF\CdfCapture.csv";
        private const long DefaultMaxFileSizeKB = 102400;
        private const int DefaultTrailCount = 10;
        private const string Header = "TraceNumber,Timestamp,ModuleName,Class,Level,ProcessId,ThreadId,Cpu,Ctx,ErrorCode,FunctionName,FileName,LineNumber,Message,Metadata";

        private static readonly char[] QuotedChars = { ',', '"', '\r', '\n' };

        private readonly object _lock = new object();
        private readonly long _maxFileSize;
        private StreamWriter _writer;
        private string _filePathName;
        private DateTime _lastFileTime;
        private int _trailCount;
        private string _archiveExtension;
        private bool _closed;

        private CsvProvider(string baseFileName, long maxFileSizeKB, int trailCount)
        {
            // Without MONO_IOMAP the backslashes of a Windows path are no separators on Unix.
            if (Path.DirectorySeparatorChar != '\\')
            {
                baseFileName = baseFileName.Replace('\\', Path.DirectorySeparatorChar);
            }

            FolderPath = Path.GetDirectoryName(baseFileName);
            if (string.IsNullOrEmpty(FolderPath))
            {
                FolderPath = ".";
            }
            BaseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(baseFileName);
            FileExtension = Path.GetExtension(baseFileName);
            BaseFilePathName = Path.Combine(FolderPath, BaseFileNameWithoutExtension + FileExtension);
            _maxFileSize = maxFileSizeKB * 1024;
            _trailCount = trailCount;
            _archiveExtension = FileExtension;

            Directory.CreateDirectory(FolderPath);
            StartNewFile();
        }

        public event EventHandler ArchiveFile;

        public string BaseFilePathName { get; }
        public string FolderPath { get; }
        public string BaseFileNameWithoutExtension { get; }
        public string FileExtension { get; }

        // The live file; after Dispose still the last one.
        public string FilePathName { get { lock (_lock) { return _filePathName; } } }
        public int TrailCount { get { lock (_lock) { return _trailCount; } } set { lock (_lock) { _trailCount = value; } } }
        public string ArchiveExtension { get { lock (_lock) { return _archiveExtension; } } set { lock (_lock) { _archiveExtension = value; } } }

        /// <summary>
        /// Made from the TraceProvider.Csv.* app settings; a missing or invalid value gives the default.
        /// </summary>
        public static CsvProvider FromAppSettings()
        {
            var settings = ConfigurationManager.AppSettings;
            var baseFileName = settings["TraceProvider.Csv.BaseFileName"];
            if (string.IsNullOrWhiteSpace(baseFileName))
            {
                baseFileName = DefaultBaseFileName;
            }
            if (!long.TryParse(settings["TraceProvider.Csv.MaxFileSizeKB"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxFileSizeKB) ||
                maxFileSizeKB <= 0)
            {
                maxFileSizeKB = DefaultMaxFileSizeKB;
            }
            if (!int.TryParse(settings["TraceProvider.Csv.TrailCount"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var trailCount))
            {
                trailCount = DefaultTrailCount;
            }
            return new CsvProvider(baseFileName.Trim(), maxFileSizeKB, trailCount);
        }

        public void OnHandleRecord(ICdfTraceRecord cdfTraceRecord)
        {
            lock (_lock)
            {
                // Closed (disposed, or inside CloseAndReopen): the record is dropped.
                if (_closed)
                {
                    return;
                }
                try
                {
                    if (_writer is null)
                    {
                        // An earlier new file could not be opened; try again.
                        StartNewFile();
                    }
                    _writer.WriteLine(FormatRow(cdfTraceRecord));
                    if (_writer.BaseStream.Length >= _maxFileSize)
                    {
                        CloseFile();
                        RollOver();
                    }
                }
                catch (Exception)
                {
                    // A record that can't be written (disk full, folder gone) is dropped.
                }
            }
        }

        /// <summary>
        /// Lowers TrailCount (not below 1) to the number of archives of averageArchiveFileSize that
        /// the free space less reserve holds; true when it was lowered.
        /// </summary>
        public bool CheckAvailableFreeSpace(long averageArchiveFileSize, long reserve)
        {
            if (averageArchiveFileSize <= 0)
            {
                return false;
            }
            lock (_lock)
            {
                try
                {
                    var free = new DriveInfo(Path.GetFullPath(FolderPath)).AvailableFreeSpace;
                    var fits = Math.Max(1, (free - reserve) / averageArchiveFileSize);
                    if (fits >= _trailCount)
                    {
                        return false;
                    }
                    _trailCount = (int)fits;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Closes the live file and runs action: true (or an exception) reopens the same file for
        /// append; false raises ArchiveFile for the closed file, trims the trail and starts a new file.
        /// </summary>
        public void CloseAndReopen(Func<bool> action)
        {
            lock (_lock)
            {
                if (_closed)
                {
                    // Disposed (or nested): nothing to close or reopen.
                    action();
                    return;
                }
                CloseFile();
                _closed = true;
                var reopen = true;
                try
                {
                    reopen = action();
                }
                finally
                {
                    // An exception leaves reopen true: the same file is reopened and it is rethrown.
                    _closed = false;
                    if (reopen)
                    {
                        TryReopen();
                    }
                    else
                    {
                        RollOver();
                    }
                }
            }
        }

        /// <summary>
        /// Only closes the file: no ArchiveFile, no new file; later records are dropped.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _closed = true;
                CloseFile();
            }
        }

        private void RollOver()
        {
            try
            {
                // FilePathName still names the closed file here; the handler may move it away.
                ArchiveFile?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // A failing handler must not stop the capture.
            }
            DeleteOldArchives();
            try
            {
                StartNewFile();
            }
            catch (Exception)
            {
                // Tried again on the next record.
            }
        }

        // The trail: every "Base.????-??-??.??.??.*" file ending in ArchiveExtension or FileExtension
        // but the live file and flush snapshots; the newest TrailCount stay (none when it is 0 or less).
        private void DeleteOldArchives()
        {
            try
            {
                var pattern = BaseFileNameWithoutExtension + ".????-??-??.??.??.*";
                var archives = Directory.EnumerateFiles(FolderPath, pattern + _archiveExtension, SearchOption.TopDirectoryOnly)
                    .Concat(Directory.EnumerateFiles(FolderPath, pattern + FileExtension, SearchOption.TopDirectoryOnly))
                    .Distinct(StringComparer.Ordinal)
                    .Where(f => !(_writer is { } && f == _filePathName) && f.IndexOf("!---FLUSH---!", StringComparison.Ordinal) < 0)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .Skip(Math.Max(0, _trailCount))
                    .ToList();
                foreach (var archive in archives)
                {
                    try
                    {
                        File.Delete(archive);
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private void StartNewFile()
        {
            // A new file never reuses a name: its time is past the last one's and no file of the
            // folder starts with its stem (archives, renamed or zipped copies).
            var time = DateTime.Now;
            time = time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond));
            if (time <= _lastFileTime)
            {
                time = _lastFileTime.AddSeconds(1);
            }
            Directory.CreateDirectory(FolderPath);
            string stem;
            while (Directory.EnumerateFiles(FolderPath, (stem = BaseFileNameWithoutExtension + "." + time.ToString("yyyy-MM-dd.HH.mm.ss", CultureInfo.InvariantCulture)) + ".*").Any())
            {
                time = time.AddSeconds(1);
            }
            _lastFileTime = time;
            _filePathName = Path.Combine(FolderPath, stem + FileExtension);
            Open(FileMode.CreateNew);
            _writer.WriteLine(Header);
        }

        private void TryReopen()
        {
            try
            {
                Open(FileMode.Append);
            }
            catch (Exception)
            {
                // A new file is started on the next record.
            }
        }

        private void Open(FileMode mode)
        {
            var stream = new FileStream(_filePathName, mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        private void CloseFile()
        {
            var writer = _writer;
            _writer = null;
            try
            {
                writer?.Dispose();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static string FormatRow(ICdfTraceRecord r)
        {
            var fields = new[]
            {
                r.TraceNumber.ToString(CultureInfo.InvariantCulture),
                r.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                r.ModuleName,
                r.Class.ToString(),
                r.Level.ToString(CultureInfo.InvariantCulture),
                r.ProcessId.ToString(CultureInfo.InvariantCulture),
                r.ThreadId.ToString(CultureInfo.InvariantCulture),
                r.Cpu.ToString(CultureInfo.InvariantCulture),
                r.Ctx.ToString(CultureInfo.InvariantCulture),
                r.ErrorCode.ToString(CultureInfo.InvariantCulture),
                r.FunctionName,
                r.FileName,
                r.LineNumber.ToString(CultureInfo.InvariantCulture),
                r.Message,
                r.Metadata is null ? string.Empty : CdfTraceRecord.FormatMetadata(r.Metadata),
            };
            return string.Join(",", fields.Select(Quote));
        }

        // A field with a comma, quote, CR or LF is quoted, its quotes doubled.
        private static string Quote(string field)
        {
            field ??= string.Empty;
            return field.IndexOfAny(QuotedChars) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
