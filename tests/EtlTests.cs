/*
 * Runs the service in Etl capture mode, where recording depends on a Token value under the
 * LoggerService registry key. Without a token the service exits on its own. With one, the provider
 * list under the same key is copied to TraceProviders.new.json. Records then go to numbered .etl
 * files named from EtlSession.BaseFilename, and finished files turn into timestamped zips.
 * Clearing the token makes the service exit after the next burst of records.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// Authorized recording into rolling .etl files, zipped and handed to the logger service.
    /// </summary>
    public class EtlTests
    {
        private static readonly Dictionary<string, string> Etl = new Dictionary<string, string> { ["CdfCaptureService.CaptureSession"] = "Etl" };
        private const string LoggerService = @"CdfCaptureService\LoggerService";

        [Fact]
        public void WithoutATokenTheServiceStopsItself()
        {
            using var registry = new RegistryScope();
            using var host = new ServiceHost(Etl).Start();
            // No token is set, so the host must exit without any command and leave no .etl output.
            host.WaitForExit();
            Assert.Contains("stopped", host.Output);
            Assert.Empty(host.LogFiles("*.etl"));
        }

        [Theory]
        [InlineData("CdfCapture")]
        [InlineData("Etl")]
        public void AuthorizedRecordingRollsZipsAndStopsOnceTheTokenIsGone(string stem)
        {
            var module = new TraceModule("EtlModule");
            var providers = Providers.Json(string.Empty, Providers.Provider("EtlModule"));
            using var registry = new RegistryScope();
            registry.Set(LoggerService, "Token", "token");
            registry.Set(LoggerService, "Providers", providers);
            using var host = new ServiceHost(new Dictionary<string, string>(Etl) { ["EtlSession.BaseFilename"] = @"C:\Logs\CDF\" + stem }).Start();
            // The registry's provider list is written to .new.json verbatim.
            Assert.Equal(providers, File.ReadAllText(Path.Combine(host.InstallFolder, "TraceProviders.new.json")));
            Assert.True(module.WaitForCaptureToStart());

            WriteMegabyte(module);
            // When the -1 file disappears, it has rolled over, been zipped and been deleted.
            ServiceHost.WaitUntil(() => host.LogFiles(stem + "-1.etl").Length == 0, "the first .etl file to be zipped and deleted");
            Assert.NotEmpty(host.LogFiles(stem + ".????-??-??.??.??.??*.zip"));
            var zipped = host.LogFiles(stem + ".????-??-??.??.??.??*.zip").Length;
            host.Command("flush");

            // An empty token withdraws authorization, yet the records that follow are still zipped
            // before the host exits, so the zip count grows.
            registry.Set(LoggerService, "Token", string.Empty);
            WriteMegabyte(module);
            host.WaitForExit();
            Assert.True(host.LogFiles(stem + ".????-??-??.??.??.??*.zip").Length > zipped);
        }

        private static void WriteMegabyte(TraceModule module)
        {
            // Writes 550 records of 1000 filler characters plus text, pausing 5 ms at each
            // multiple of 20: 28 pauses, from 0 to 540.
            for (var i = 0; i < 550; i++)
            {
                module.TraceInformation("record {0} {1}", i, new string('e', 1000));
                if (i % 20 == 0)
                {
                    Thread.Sleep(5);
                }
            }
        }
    }
}
