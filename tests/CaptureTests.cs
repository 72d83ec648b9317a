/*
 * Tests that start the capture service through ServiceHost with app settings and a provider JSON,
 * then produce events with a TraceModule or straight on the EtwBus. Each test waits until its
 * provider is enabled, gives the capture half a second, then sends "flush" or "rotate" and reads
 * the single CSV file that command leaves. The assertions read column 0 as the record number, 1 as
 * the time, 2 as the module, 3 as the class, 13 as the message and 14 as the metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// Trace events of CDF modules, other ETW providers and Docker reach the CSV file.
    /// </summary>
    public class CaptureTests
    {
        /// <summary>
        /// The Docker provider's GUID, both for writing its events and for polling whether a
        /// session enabled it.
        /// </summary>
        private static readonly Guid DockerGuid = new Guid("a3693192-9ed6-46d2-a981-f8226c8363bd");

        /// <summary>
        /// Shared base settings; tests that need more keys copy them into a new dictionary so this
        /// static one stays unchanged between tests.
        /// </summary>
        private static readonly Dictionary<string, string> Plain = new Dictionary<string, string>
        {
            ["TraceProvider.Csv.CompressionLevel"] = "NoCompression",
        };

        [Fact]
        public void CdfRecordsOfTheServiceAndAnotherProcessAreNumberedAndErrorsCounted()
        {
            var module = new TraceModule("CaptureModule");
            using var host = new ServiceHost(
                new Dictionary<string, string>(Plain) { ["TraceProvider.Csv.DecorateFilenamesWithErrorCount"] = "true" },
                Providers.Json(string.Empty, Providers.Provider("CaptureModule"))).Start();
            // Until a session enables the module, Trace sends records to the module's CSV provider
            // (only once that exists) instead of the ETW bus, so the events below would be missing
            // from the capture.
            Assert.True(module.WaitForCaptureToStart());

            // The TC goes into the Metadata payload, so it must come back as "Key=Value" in column
            // 14.
            module.TraceInformation(new TC().Add("Key", "Value"), "hello {0}", 1);
            module.TraceError("failed {0}", 2);
            // Gives the capture time to take the events before the flush cuts the file.
            Thread.Sleep(500);
            host.Command("flush");

            var flush = host.LogFiles("CdfCapture.*.!---FLUSH---!.csv").Single();
            var rows = ServiceHost.ReadRows(flush);
            ServiceHost.AssertNumberedInOrder(rows);
            Assert.Contains(rows, r => r[2] == "CdfCaptureService" && r[13].StartsWith("EtwCapture.CaptureThread", StringComparison.Ordinal));
            var hello = rows.Single(r => r[2] == "CaptureModule" && r[13] == "hello 1");
            Assert.Equal("Info", hello[3]);
            Assert.Equal("Key=Value", hello[14]);
            Assert.Contains(rows, r => r[2] == "CaptureModule" && r[3] == "Error" && r[13] == "failed 2");
            // DecorateFilenamesWithErrorCount puts the count of Error rows into the file name;
            // with one error row the name must hold ".(Errors=1).!---FLUSH---!.csv".
            var errors = rows.Count(r => r[3] == "Error");
            Assert.Contains(".(Errors=" + errors + ").!---FLUSH---!.csv", flush);
            host.Exit();
        }

        [Fact]
        public void EventsOfAnotherEtwProviderBecomeCdfLikeRows()
        {
            // A fresh GUID, so only this test's provider entry can enable it.
            var guid = Guid.NewGuid();
            using var host = new ServiceHost(Plain, Providers.Json(string.Empty, Providers.Provider("TestEtwProvider", guid: guid.ToString()))).Start();
            ServiceHost.WaitUntil(() => EtwBus.IsEnabled(guid, TraceEventLevel.Always, 0), "the provider to be enabled");

            EtwBus.WriteEvent(guid, new TraceEvent
            {
                ProviderGuid = guid,
                ProviderName = "TestEtwProvider",
                ID = 7,
                EventName = "Started",
                Task = 3,
                TaskName = "Work",
                Level = TraceEventLevel.Warning,
                FormattedMessage = "etw message",
                PayloadNames = new[] { "Count" },
                PayloadValues = new[] { "42" },
            });
            Thread.Sleep(500);
            host.Command("flush");

            var row = ServiceHost.ReadRows(host.LogFiles("*.!---FLUSH---!.csv").Single()).Single(r => r[2] == "TestEtwProvider");
            Assert.Equal("Warn", row[3]);
            Assert.Equal("etw message", row[13]);
            // The metadata is built from EventID, EventName, Task and TaskName, then each payload
            // name=value pair, all joined with ';'.
            Assert.Equal("EventID=7;EventName=Started;Task=3;TaskName=Work;Count=42", row[14]);
            host.Exit();
        }

        [Fact]
        public void DockerRecordsAreSortedByTimeAndNumberedInThatOrder()
        {
            // DockerEtwEnabled turns on the Docker provider without a provider entry of its own.
            using var host = new ServiceHost(Plain, Providers.Json("\"DockerEtwEnabled\": true")).Start();
            ServiceHost.WaitUntil(() => EtwBus.IsEnabled(DockerGuid, TraceEventLevel.Always, 0), "the Docker provider to be enabled");

            var start = DateTime.Now;
            // Written out of time order: records at +3s, +1s, +2s with trace numbers 30, 10, 20,
            // so sorting must give 1, 2, 3 and the first row TraceNumber=10.
            foreach (var seconds in new[] { 3, 1, 2 })
            {
                WriteDockerEvent(start.AddSeconds(seconds), "container record " + seconds, seconds * 10);
            }
            Thread.Sleep(500);
            host.Command("rotate");

            var rows = ServiceHost.ReadRows(host.LogFiles("*.!---ROTATE---!.csv").Single());
            ServiceHost.AssertNumberedInOrder(rows);
            var docker = rows.Where(r => r[2] == "ContainerModule").ToList();
            Assert.Equal(new[] { "container record 1", "container record 2", "container record 3" }, docker.Select(r => r[13]));
            Assert.Equal("TraceNumber=10", docker[0][14]);
            // Rows numbered 0 are left out; every other row's time must be in ascending order,
            // proving the numbering follows the sort.
            var times = rows.Where(r => r[0] != "0").Select(r => DateTime.ParseExact(r[1], "yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)).ToList();
            Assert.Equal(times.OrderBy(t => t), times);
            host.Exit();
        }

        [Fact]
        public void WithoutSortingDockerRecordsKeepTheirArrivalOrder()
        {
            // A configured provider named DockerEtw stands in for the built-in one.
            using var host = new ServiceHost(
                new Dictionary<string, string>(Plain) { ["CsvSession.SortingHeapSize"] = "1" },
                Providers.Json("\"DockerEtwEnabled\": true", Providers.Provider("DockerEtw", guid: DockerGuid.ToString()))).Start();
            // With the sorting heap size set to 1 the test expects the +3s record to stay ahead of
            // the +1s record, in arrival order.
            ServiceHost.WaitUntil(() => EtwBus.IsEnabled(DockerGuid, TraceEventLevel.Always, 0), "the Docker provider to be enabled");

            var start = DateTime.Now;
            WriteDockerEvent(start.AddSeconds(3), "container record 3", 1);
            WriteDockerEvent(start.AddSeconds(1), "container record 1", 2);
            Thread.Sleep(500);
            host.Command("flush");

            var docker = ServiceHost.ReadRows(host.LogFiles("*.!---FLUSH---!.csv").Single()).Where(r => r[2] == "ContainerModule");
            Assert.Equal(new[] { "container record 3", "container record 1" }, docker.Select(r => r[13]));
            host.Exit();
        }

        [Fact]
        public void OnlyEventsOfEnabledProvidersAtTheEnabledLevelAndKeywordsAreCaptured()
        {
            var filtered = new TraceModule("FilteredModule");
            var notCaptured = new TraceModule("NotCapturedModule");
            // The capture filter must let Error and Warning traces through but drop a
            // Verbose-level trace and an Info-class trace even at Error level.
            var json = Providers.Json(string.Empty, Providers.Provider("FilteredModule", captureFilter: "{ \"Class\": 65, \"Level\": 3 }"));
            using var host = new ServiceHost(Plain, json).Start();
            Assert.True(filtered.WaitForCaptureToStart());

            filtered.TraceError("error passes");
            filtered.TraceWarning("warning passes");
            filtered.Trace(null, CdfClass.Warn, TraceEventLevel.Verbose, "warn class above the level");
            filtered.Trace(null, CdfClass.Info, TraceEventLevel.Error, "info class is outside the keywords");
            // No provider entry names this module, so no row of it may appear.
            notCaptured.TraceError("no session enabled this module");
            Thread.Sleep(500);
            host.Command("flush");

            var rows = ServiceHost.ReadRows(host.LogFiles("*.!---FLUSH---!.csv").Single());
            Assert.Equal(new[] { "error passes", "warning passes" }, rows.Where(r => r[2] == "FilteredModule").Select(r => r[13]));
            Assert.DoesNotContain(rows, r => r[2] == "NotCapturedModule");
            host.Exit();
        }

        [Fact]
        public void ACaptureDisposedRightAfterItsStartEndsItsThread()
        {
            var module = new TraceModule("DisposedCaptureModule");
            // Runs on a background thread so a Dispose that hangs can't keep the test process
            // alive; the 10-second Join turns that hang into a failure.
            var dispose = new Thread(() => EtwCapture.Start(new IgnoringHandler(), module, new Dictionary<string, TraceProviderInfo>(), false).Dispose()) { IsBackground = true };
            dispose.Start();
            Assert.True(dispose.Join(10000), "Dispose did not return");
        }

        /// <summary>
        /// Handler that discards every event; the test only checks that the capture ends.
        /// </summary>
        private sealed class IgnoringHandler : IEtwTraceEventHandler
        {
            public void OnHandleTraceEvent(TraceEvent traceEvent)
            {
            }
        }

        /// <summary>
        /// Writes one Docker event whose payload carries the CDF fields, the time in round-trip
        /// format and a trace number; rows show ModuleName, not ProviderName, in column 2.
        /// </summary>
        private static void WriteDockerEvent(DateTime timestamp, string message, int traceNumber)
        {
            var values = new Dictionary<string, string>
            {
                ["Timestamp"] = timestamp.ToString("o", CultureInfo.InvariantCulture),
                ["ModuleName"] = "ContainerModule",
                ["ProcessId"] = "11",
                ["ThreadId"] = "12",
                ["Cpu"] = "0",
                ["Class"] = "2",
                ["Level"] = "4",
                ["Ctx"] = "0",
                ["ErrorCode"] = "0",
                ["Message"] = message,
                ["FunctionName"] = string.Empty,
                ["FileName"] = string.Empty,
                ["LineNumber"] = "0",
                ["Metadata"] = string.Empty,
                ["TraceNumber"] = traceNumber.ToString(CultureInfo.InvariantCulture),
            };
            EtwBus.WriteEvent(DockerGuid, new TraceEvent
            {
                ProviderGuid = DockerGuid,
                ProviderName = "Docker",
                Level = TraceEventLevel.Informational,
                PayloadNames = values.Keys.ToArray(),
                PayloadValues = values.Values.ToArray(),
            });
        }
    }
}
