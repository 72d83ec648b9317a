/*
 * Checks which records reach Splunk's HTTP event collector and Grafana Loki. HttpCapture serves as
 * the receiving endpoint, and its requests are read back by path. Json turns Splunk on and gives
 * ForwardModule both a SplunkFilter and a SplunkEventFilter. Settings points the default sender at
 * HttpCapture with a fixed token and index and a chosen SiteId. Tests trace records and flush,
 * then compare the posted bodies with the flush snapshot's CSV rows, registry status values or the
 * agent log file. The connector tests put the sender settings, encrypted, under the XaXdCloudProxy
 * key instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Obrotro.Diagnostics.Tracing;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// Matching records reach Splunk and Grafana Loki.
    /// </summary>
    public class ForwardingTests
    {
        private static readonly TraceModule Module = new TraceModule("ForwardModule");

        /// <summary>
        /// SplunkVersion 7 reappears in posted bodies as "Version":"7".
        /// </summary>
        private static readonly string Json = Providers.Json(
            "\"SplunkEnabled\": true, \"SplunkVersion\": \"7\"",
            Providers.Provider("ForwardModule", "\"SplunkFilter\": { \"Class\": 1, \"Level\": 255 }, \"SplunkEventFilter\": { \"Class\": 2, \"Level\": 255 }"));

        /// <summary>
        /// NoCompression makes the flush snapshot a .csv that ReadRows opens directly. The
        /// one-second ProvisioningStatePollInterval ("00:00:01") lets a provisioning state be read
        /// within the tests' short sleeps.
        /// </summary>
        private static Dictionary<string, string> Settings(HttpCapture splunk, string siteId = "None") => new Dictionary<string, string>
        {
            ["CdfCaptureService.SiteId"] = siteId,
            ["TraceProvider.Csv.CompressionLevel"] = "NoCompression",
            ["CsvSession.UseDefaultWebProxy"] = "false",
            ["CsvSession.ProvisioningStatePollInterval"] = "00:00:01",
            ["SplunkSender.Default.Token"] = "hec-token",
            ["SplunkSender.Default.HostUrl"] = splunk.Url,
            ["SplunkSender.Default.Index"] = "test-index",
        };

        [Fact]
        public void MatchingRecordsArePostedToTheEventCollectorAndAllButNoCdfWrittenToTheCsv()
        {
            var etwGuid = Guid.NewGuid();
            // Appends a second provider with an explicit Guid and a Class -1 filter, spliced in
            // just before the " ] }" that closes the Providers array.
            var json = Json.Replace(" ] }", ", " + Providers.Provider("ForwardEtw", "\"SplunkFilter\": { \"Class\": -1, \"Level\": 255 }", etwGuid.ToString()) + " ] }");
            using var registry = new RegistryScope();
            // The SplunkMetadata Site value is expected in posted events as "Site":"TestSite".
            registry.Set(@"CdfCaptureService\SplunkMetadata", "Site", "TestSite");
            using var splunk = new HttpCapture();
            using var host = new ServiceHost(Settings(splunk), json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            // Waits until the ETW provider is enabled so the raw event written below is not lost.
            ServiceHost.WaitUntil(() => EtwBus.IsEnabled(etwGuid, TraceEventLevel.Always, 0), "the ETW provider to be enabled");

            Module.TraceError("forwarded error");
            Module.TraceInformation("csv only");
            Module.TraceInformation(new TC().Add("*Event", "Login"), "event record");
            // An "*Event" value of NoCDF keeps a record out of the CSV but still posts it, while
            // the Login record appears in both.
            Module.TraceInformation(new TC().Add("*Event", "NoCDF"), "not in csv");
            EtwBus.WriteEvent(etwGuid, new TraceEvent { ProviderGuid = etwGuid, ProviderName = "ForwardEtw", Level = TraceEventLevel.Warning, FormattedMessage = "etw forwarded" });
            Thread.Sleep(500);
            host.Command("flush");

            var posts = splunk.Requests("/services/collector");
            Assert.NotEmpty(posts);
            Assert.All(posts, p => Assert.Equal("Splunk hec-token", p.Headers["Authorization"]));
            var body = splunk.Bodies("/services/collector");
            Assert.Contains("forwarded error", body);
            Assert.Contains("event record", body);
            Assert.Contains("not in csv", body);
            // The plain Information record is written to the CSV only, not posted.
            Assert.DoesNotContain("csv only", body);
            Assert.Contains("\"index\":\"test-index\"", body);
            Assert.Contains("\"sourcetype\":\"XaXd:CdfCapture\"", body);
            Assert.Contains("\"Version\":\"7\"", body);
            Assert.Contains("\"Site\":\"TestSite\"", body);
            // Posted bodies contain no TraceNumber and no "*Event" marker.
            Assert.DoesNotContain("TraceNumber", body);
            Assert.DoesNotContain("*Event", body);
            // Records from the ETW provider are posted under their own sourcetype with an .ETW
            // suffix.
            Assert.Contains("\"sourcetype\":\"XaXd:CdfCapture.ETW\"", body);
            Assert.Contains("etw forwarded", body);

            var rows = ServiceHost.ReadRows(host.LogFiles("*.!---FLUSH---!.csv").Single());
            // Exactly three ForwardModule rows reach the CSV, in trace order, with the NoCDF
            // record missing.
            Assert.Equal(new[] { "forwarded error", "csv only", "event record" }, rows.Where(r => r[2] == "ForwardModule").Select(r => r[13]));
            ServiceHost.AssertNumberedInOrder(rows);
            host.Exit();
        }

        [Fact]
        public void EventFilterRoutesOnlyEventRecordsInsideItAndTheRegularFilterStillApplies()
        {
            // Lowers only the event filter's Level from 255 to 3; the regular filter is left as it
            // was.
            var json = Json.Replace("\"SplunkEventFilter\": { \"Class\": 2, \"Level\": 255 }", "\"SplunkEventFilter\": { \"Class\": 2, \"Level\": 3 }");
            using var registry = new RegistryScope();
            using var splunk = new HttpCapture();
            using var host = new ServiceHost(Settings(splunk), json).Start();
            Assert.True(Module.WaitForCaptureToStart());

            Module.TraceInformation(new TC().Add("*Event", "Login"), "event above the event filter level");
            Module.TraceError(new TC().Add("*Event", "Failure"), "event outside the event filter but an error");
            Thread.Sleep(500);
            host.Command("flush");

            var body = splunk.Bodies("/services/collector");
            // The Information event falls outside the lowered event filter and is not posted. The
            // Error event, also outside it, is still posted because it passes the regular
            // SplunkFilter.
            Assert.DoesNotContain("event above the event filter level", body);
            Assert.Contains("event outside the event filter but an error", body);
            host.Exit();
        }

        [Fact]
        public void SizeLimitsAndThrottlingAreHonoured()
        {
            using var registry = new RegistryScope();
            using var splunk = new HttpCapture();
            var settings = Settings(splunk);
            // Each message is cut to 40 characters and each post body kept within 1200. The
            // throttling threshold of 5 caps how many messages are forwarded.
            settings["CsvSession.Splunk.MaxMessageCharLength"] = "40";
            settings["CsvSession.Splunk.MaxBatchCharLength"] = "1200";
            settings["SplunkSender.Default.ThrottlingThreshold"] = "5";
            settings["SplunkSender.Default.AutoFlushInterval"] = "01:00:00";
            using var host = new ServiceHost(settings, Json).Start();
            Assert.True(Module.WaitForCaptureToStart());

            for (var i = 0; i < 8; i++)
            {
                Module.TraceError("long message {0} {1}", i, new string('x', 100));
            }
            Thread.Sleep(500);
            host.Command("flush");

            var posts = splunk.Requests("/services/collector");
            Assert.True(posts.Count > 1);
            Assert.All(posts, p => Assert.True(p.Body.Length <= 1200));
            var body = splunk.Bodies("/services/collector");
            // "long message 0 " is 15 characters, so 25 x's fill the 40-character limit and the
            // closing quote follows at once.
            Assert.Contains("\"long message 0 " + new string('x', 25) + "\"", body);
            // Counting the "long message " occurrences shows that only 5 of the 8 errors were
            // posted.
            Assert.Equal(5, body.Split(new[] { "long message " }, StringSplitOptions.None).Length - 1);
            host.Exit();
        }

        [Fact]
        public void ConnectorPushesToLokiFromTheEncryptedSplunkConfig()
        {
            using var registry = new RegistryScope();
            using var splunk = new HttpCapture();
            using var host = StartConnector(registry, splunk, ",\"GrafanaLokiTenantId\":\"loki-tenant\",\"GrafanaLokiToken\":\"loki-token\",\"GrafanaLokiHost\":\"" + splunk.Url + "\",\"GrafanaLokiGeo\":\"eu\",\"GrafanaLokiForwardingConnector\":true");
            Module.TraceError("to loki");
            Thread.Sleep(500);
            host.Command("flush");
            host.Exit();

            // Picks out, among all pushes to the Loki path, the one whose body carries the record.
            var push = splunk.Requests("/loki/api/v1/push").Single(r => r.Body.Contains("to loki"));
            // The tenant id goes into X-Scope-OrgID and the token into a Bearer header; the body
            // labels carry the control plane, geo and the connector component.
            Assert.Equal("loki-tenant", push.Headers["X-Scope-OrgID"]);
            Assert.Equal("Bearer loki-token", push.Headers["Authorization"]);
            Assert.Contains("\"controlplane\":\"abc\"", push.Body);
            Assert.Contains("\"geo\":\"eu\"", push.Body);
            Assert.Contains("\"component\":\"CdfCapture:Connector\"", push.Body);
            // Loki forwarding happens in addition to the event collector post, not instead of it.
            Assert.Contains("to loki", splunk.Bodies("/services/collector"));
        }

        [Fact]
        public void ConnectorAppendsToTheAgentLogFileWhenItsFolderExists()
        {
            // Under Mono the service's Directory.Exists takes the Windows path's backslashes
            // literally, while its file writes turn them into folders.
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var checkedFolder = Path.Combine(common, @"Obrotro\WorkspaceCloud\Logs\Plugins\CdfCaptureService");
            var logFolder = Path.Combine(common, "Obrotro", "WorkspaceCloud", "Logs", "Plugins", "CdfCaptureService");
            Directory.CreateDirectory(checkedFolder);
            Directory.CreateDirectory(logFolder);
            try
            {
                using var registry = new RegistryScope();
                using var splunk = new HttpCapture();
                using var host = StartConnector(registry, splunk, string.Empty);
                Module.TraceError("to the agent log");
                Thread.Sleep(500);
                host.Command("flush");

                Assert.Contains("to the agent log", File.ReadAllText(Path.Combine(logFolder, "CdfCaptureService.log")));
                // When the agent log folder exists, records are written to CdfCaptureService.log
                // and nothing is posted to the event collector.
                Assert.Empty(splunk.Requests("/services/collector"));
                host.Exit();
            }
            finally
            {
                // Removes the backslash-named folder and the nested Obrotro tree even when an
                // assertion fails.
                Directory.Delete(checkedFolder);
                Directory.Delete(Path.Combine(common, "Obrotro"), true);
            }
        }

        /// <summary>
        /// Writes the encrypted SplunkConfig under XaXdCloudProxy and starts a Connector-site host
        /// with the default sender token blanked. lokiConfig is spliced in just before the config's
        /// closing brace, so an empty string leaves Loki unset.
        /// </summary>
        private static ServiceHost StartConnector(RegistryScope registry, HttpCapture splunk, string lokiConfig)
        {
            registry.Set("XaXdCloudProxy", "ControlPlaneId", "cp1abc");
            registry.Set("XaXdCloudProxy", "TenantId", "tenant1");
            var eventConfig = "{\"Index\":\"idx\",\"Token\":\"hec-token\",\"Host\":\"" + splunk.Url + "\"" + lokiConfig + "}";
            // Protected with purpose CdfCaptureService and the control plane and tenant values
            // written just above; decryption needs the same three values.
            registry.Set("XaXdCloudProxy", "SplunkConfig", new DpapiDataProtector("CdfCaptureService", "cp1abc", "tenant1").Protect(Encoding.UTF8.GetBytes(eventConfig)), Microsoft.Win32.RegistryValueKind.Binary);
            var settings = Settings(splunk, "Connector");
            settings["SplunkSender.Default.Token"] = string.Empty;
            var host = new ServiceHost(settings, Json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            return host;
        }

        [Fact]
        public void SplunkStatusCountsConfigRefreshesAndTheProxyIsSet()
        {
            using var registry = new RegistryScope();
            using var splunk = new HttpCapture();
            var settings = Settings(splunk);
            settings["CsvSession.UseDefaultWebProxy"] = "true";
            using var host = new ServiceHost(settings, Json).Start();
            // ConfigRefreshCount starts at 0 and each applyconfig raises it by one, so the test
            // waits for 0, 1 and 2 in turn.
            ServiceHost.WaitUntil(() => 0.Equals(registry.Get(@"CdfCaptureService\Splunk", "ConfigRefreshCount")), "ConfigRefreshCount 0");
            host.Command("applyconfig");
            ServiceHost.WaitUntil(() => 1.Equals(registry.Get(@"CdfCaptureService\Splunk", "ConfigRefreshCount")), "ConfigRefreshCount 1");
            host.Command("applyconfig");
            ServiceHost.WaitUntil(() => 2.Equals(registry.Get(@"CdfCaptureService\Splunk", "ConfigRefreshCount")), "ConfigRefreshCount 2");
            host.Command("flush");

            var rows = ServiceHost.ReadRows(host.LogFiles("*.!---FLUSH---!.csv").Single());
            // With UseDefaultWebProxy true, the service logs that it uses the WinHttp-configured
            // proxy.
            Assert.Contains(rows, r => r[13].StartsWith("EtwTraceEventhandler.ConfigWebProxy - USING WinHttp configured WebProxy", StringComparison.Ordinal));
            host.Exit();
            // Exit removes ConfigRefreshCount from the registry.
            ServiceHost.WaitUntil(() => registry.Get(@"CdfCaptureService\Splunk", "ConfigRefreshCount") == null, "ConfigRefreshCount removed");
        }

        [Theory]
        [InlineData("New", true)]
        [InlineData("COMPLETEDNEW", false)]
        public void DdcRecordsCarryTheProvisioningStateUnlessItIsUnmuted(string state, bool tagged)
        {
            using var registry = new RegistryScope();
            registry.Set("Provisioning", "State", state);
            using var splunk = new HttpCapture();
            // On the DDC site a Provisioning State of New is added to posted records as
            // ProvisioningState. COMPLETEDNEW is not, and then no such field appears at all.
            using var host = new ServiceHost(Settings(splunk, "DDC"), Json).Start();
            Assert.True(Module.WaitForCaptureToStart());
            // Sleeping 1.5 s, longer than the one-second poll interval, lets the state be read
            // before the record is traced.
            Thread.Sleep(1500);

            Module.TraceError("provisioning record");
            Thread.Sleep(500);
            host.Command("flush");

            var body = splunk.Bodies("/services/collector");
            Assert.Contains("provisioning record", body);
            Assert.Equal(tagged, body.Contains("\"ProvisioningState\":\"" + state + "\""));
            Assert.Equal(tagged, body.Contains("ProvisioningState"));
            host.Exit();
        }
    }
}
