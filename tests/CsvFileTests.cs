/*
 * Runs the CSV capture through its file lifecycle: flush, rotate, stop, size-based roll-over and
 * the stop done at exit. Most tests start a host with FileModule enabled, wait for capture and
 * trace records. They pause so the records reach the live .csv, send a command, then inspect the
 * files LogFiles matches and the rows ReadRows returns. File names carry a timestamp down to the
 * second and a marker such as !---FLUSH---!, !---ROTATE---! or !---STOP---!, and the tests find
 * each file by these patterns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// Flush, rotate, roll-over archiving and stop give the files CsvSession names.
    /// </summary>
    public class CsvFileTests
    {
        private static readonly TraceModule Module = new TraceModule("FileModule");
        /// <summary>
        /// Adds FileModule to the default provider list; an empty extra-settings string leaves the
        /// other top-level fields as Providers.Json builds them.
        /// </summary>
        private static readonly string Json = Providers.Json(string.Empty, Providers.Provider("FileModule"));

        [Fact]
        public void StartWritesStartupTracesAndExitLeavesTheStopZip()
        {
            using var host = new ServiceHost().Start();
            host.Command("flush");
            Assert.Single(host.LogFiles("CdfCapture.????-??-??.??.??.??.!---FLUSH---!.zip"));
            host.Exit();

            var stop = host.LogFiles("CdfCapture.????-??-??.??.??.??.!---STOP---!.zip").Single();
            var rows = ServiceHost.ReadRows(stop);
            // Column 2 holds the provider name and column 13 the message; the stop zip must
            // contain the service's own OnStart trace.
            Assert.Contains(rows, r => r[2] == "CdfCaptureService" && r[13].Contains("CdfCaptureService.OnStart"));
            // After Exit, no file is left half archived and no live .csv remains.
            Assert.Empty(host.LogFiles("*.archiving"));
            Assert.Empty(host.LogFiles("*.csv"));
        }

        [Fact]
        public void FlushSnapshotsTheLiveFileAndKeepsOnlyTheNewestSnapshot()
        {
            using var host = new ServiceHost(null, Json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            var live = host.LogFiles("*.csv").Single();
            Module.TraceInformation("before the first flush");
            Thread.Sleep(500);
            host.Command("flush");
            var first = host.LogFiles("*.!---FLUSH---!.zip").Single();
            Assert.Contains(ServiceHost.ReadRows(first), r => r[13] == "before the first flush");

            Module.TraceInformation("before the second flush");
            // Sleeping past one second gives the second snapshot a different to-the-second name.
            // Finding a single FLUSH zip then proves the first one was deleted, not overwritten.
            Thread.Sleep(1100);
            host.Command("flush");
            var second = host.LogFiles("*.!---FLUSH---!.zip").Single();
            Assert.Contains(ServiceHost.ReadRows(second), r => r[13] == "before the second flush");
            // Flush copies rather than moves: the live file keeps its name and still holds every
            // record.
            Assert.Equal(new[] { live }, host.LogFiles("*.csv"));
            Assert.Contains(ServiceHost.ReadRows(live), r => r[13] == "before the second flush");
            host.Exit();
        }

        [Fact]
        public void RotateArchivesTheLiveFileAndStartsANewOne()
        {
            using var host = new ServiceHost(null, Json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            var live = host.LogFiles("*.csv").Single();
            Module.TraceInformation("rotated record");
            Thread.Sleep(500);
            host.Command("rotate");

            var zip = host.LogFiles("*.!---ROTATE---!.zip").Single();
            // The rotate zip reuses the live file's timestamped stem, so the archive name tells
            // which file it came from.
            Assert.Equal(Path.GetFileNameWithoutExtension(live) + ".!---ROTATE---!.zip", Path.GetFileName(zip));
            Assert.Contains(ServiceHost.ReadRows(zip), r => r[13] == "rotated record");
            // The replacement live file is only checked once the archiver has removed the
            // .archiving file.
            ServiceHost.WaitUntil(() => host.LogFiles("*.archiving").Length == 0, "the archiver to delete the .archiving file");
            Assert.NotEqual(live, host.LogFiles("*.csv").Single());
            host.Exit();
        }

        [Fact]
        public void RolledOverFilesAreZippedWithTheirErrorCount()
        {
            // With an 8 KB limit, 60 error records of over 200 characters each (at least 12 KB)
            // must roll the file over at least once.
            using var host = new ServiceHost(
                new Dictionary<string, string> { ["TraceProvider.Csv.MaxFileSizeKB"] = "8", ["TraceProvider.Csv.DecorateFilenamesWithErrorCount"] = "true" },
                Json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            for (var i = 0; i < 60; i++)
            {
                Module.TraceError("error record {0} {1}", i, new string('x', 200));
            }
            Thread.Sleep(500);
            host.Command("flush");
            ServiceHost.WaitUntil(() => host.LogFiles("*.archiving").Length == 0, "the archiver");

            var zips = host.LogFiles("CdfCapture.????-??-??.??.??.??.(Errors=*).zip");
            Assert.NotEmpty(zips);
            foreach (var zip in zips)
            {
                // Each rolled-over zip name embeds (Errors=N), and N must equal the number of
                // Error rows inside that zip.
                var errors = int.Parse(Regex.Match(zip, @"\(Errors=(\d+)\)").Groups[1].Value);
                Assert.Equal(ServiceHost.ReadRows(zip).Count(r => r[3] == "Error"), errors);
            }
            host.Exit();
        }

        [Fact]
        public void RollOverKeepsTrailCountArchives()
        {
            // Rolled files and the live one are counted with the same .csv pattern. A 4 KB limit
            // and 100 records of over 200 characters (about 20 KB) force several roll-overs, yet
            // only three files may remain: two trail files and the live one.
            using var host = new ServiceHost(
                new Dictionary<string, string>
                {
                    ["TraceProvider.Csv.CompressionLevel"] = "NoCompression",
                    ["TraceProvider.Csv.MaxFileSizeKB"] = "4",
                    ["TraceProvider.Csv.TrailCount"] = "2",
                },
                Json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            for (var i = 0; i < 100; i++)
            {
                Module.TraceInformation("record {0} {1}", i, new string('x', 200));
            }
            Thread.Sleep(500);
            host.Command("flush");

            var csvFiles = host.LogFiles("CdfCapture.????-??-??.??.??.??.csv");
            Assert.Equal(3, csvFiles.Length);
            // The last listed file holds record 99, so the newest data is kept and the older files
            // are the ones dropped.
            Assert.Contains(ServiceHost.ReadRows(csvFiles.Last()), r => r[13].StartsWith("record 99 ", StringComparison.Ordinal));
            host.Exit();
        }

        [Fact]
        public void TrailCountIsLoweredToWhatTheDiskHolds()
        {
            // A requested trail count of a billion is more than the disk holds, so the service
            // logs the value it lowered it to.
            using var host = new ServiceHost(new Dictionary<string, string> { ["TraceProvider.Csv.TrailCount"] = "1000000000" }).Start();
            host.Command("flush");

            var lowered = ServiceHost.ReadRows(host.LogFiles("*.!---FLUSH---!.zip").Single())
                .Single(r => r[13].StartsWith("CsvSession.OnStart - Lowered _csvProvider.TrailCount to: ", StringComparison.Ordinal));
            // The value is the last space-separated word of the message. It must lie between 1 and
            // one plus the free bytes divided by 13000000; for example, 130000000000 free bytes
            // allows up to 10001.
            var trailCount = long.Parse(lowered[13].Split(' ').Last());
            var free = new DriveInfo(host.LogFolder).AvailableFreeSpace;
            Assert.InRange(trailCount, 1, free / 13000000 + 1);
            host.Exit();
        }

        [Fact]
        public void AZipThatCannotBeWrittenEndsTheFlushAndKeepsItsSource()
        {
            using var host = new ServiceHost(null, Json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            // Stem of the live file, used to put folders where the flush and stop zips would be
            // written.
            var stem = Path.ChangeExtension(host.LogFiles("*.csv").Single(), null);
            // A folder in the way of each zip makes its writing fail.
            Directory.CreateDirectory(stem + ".!---FLUSH---!.zip");
            Directory.CreateDirectory(stem + ".!---STOP---!.zip");
            Module.TraceInformation("kept record");
            Thread.Sleep(500);
            host.Command("flush");
            // Stop runs after the failed flush and its zip cannot be written either, so its source
            // stays as the .!---STOP---!.archiving file, still holding the traced record.
            host.Command("stop");

            Assert.Contains(ServiceHost.ReadRows(stem + ".!---STOP---!.archiving"), r => r[13] == "kept record");
            host.Exit();
        }

        [Fact]
        public void StopAfterARotateLeavesTheStopZipAndTheServiceRunning()
        {
            using var host = new ServiceHost(null, Json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            Module.TraceInformation("record before stop");
            Thread.Sleep(500);
            host.Command("flush");
            // Spacing the commands a second apart gives each file a different to-the-second
            // timestamp.
            Thread.Sleep(1000);
            host.Command("rotate");
            // This record is traced after the rotate, into the new live file that stop then zips.
            Module.TraceInformation("record before stop");
            Thread.Sleep(1000);
            host.Command("stop");

            var stop = host.LogFiles("*.!---STOP---!.zip").Single();
            Assert.Contains(ServiceHost.ReadRows(stop), r => r[13] == "record before stop");
            Assert.Empty(host.LogFiles("*.archiving"));
            Assert.Empty(host.LogFiles("*.csv"));
            // Stop ends capture but not the process: FileModule is no longer captured while the
            // host keeps running.
            Assert.False(host.HasExited);
            Assert.False(Providers.IsCaptured("FileModule"));
            host.Exit();
        }
    }
}
